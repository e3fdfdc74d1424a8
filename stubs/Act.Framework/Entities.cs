// Stand-in for the host CRM program's Act framework: the record classes, each holding the row
// that the stand-in read from its SQLite table.
using System;
using System.Collections.Generic;
using Act.Framework.Entities;
using Microsoft.Data.Sqlite;

namespace Act.Framework.Entities
{
    public class Entity
    {
        public Guid ID { get; private set; }
        internal Dictionary<string, object> Row { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal void Load(SqliteDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
                Row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            ID = Guid.Parse((string)Row["ID"]);
        }
    }
}

namespace Act.Framework.Contacts
{
    public class Contact : Entity { }

    public class ContactList
    {
        private readonly Contact[] contacts;

        internal ContactList(Contact[] contacts)
        {
            this.contacts = contacts;
        }

        public int Count => contacts.Length;
        public Contact this[int index] => contacts[index];

        public int IndexOfKey(Guid id)
        {
            return Array.FindIndex(contacts, c => c.ID == id);
        }
    }
}

namespace Act.Framework.Notes
{
    public class Note : Entity { }
}

namespace Act.Framework.Histories
{
    public class History : Entity { }
}

namespace Act.Framework.Activities
{
    public class Activity : Entity { }
}

namespace Act.Framework.Opportunities
{
    public class Opportunity : Entity { }
}

namespace Act.Framework.Groups
{
    public class Group : Entity { }
}
