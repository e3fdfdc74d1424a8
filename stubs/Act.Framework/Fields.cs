// Stand-in for the host CRM program's Act framework: field descriptors, read from the TBL_FIELD
// table of the stand-in's SQLite file.
using System;
using Act.Framework.Entities;

namespace Act.Framework.ComponentModel
{
    public class DBFieldDescriptor
    {
        public string Name { get; internal set; }
        public string DisplayName { get; internal set; }
        public string TableName { get; internal set; }
        public string ColumnName { get; internal set; }
        /// <summary>
        /// The FIELDTYPE number: YesNo 0, Character 1, ... Phone 17.
        /// </summary>
        public int ACTFieldType { get; internal set; }
        public Type PropertyType => typeof(object);
        public Type ComponentType { get; internal set; }
        public string Category => TableName;

        /// <summary>
        /// The record's value in this field's column; null when it is empty or not in the record.
        /// </summary>
        public object GetValue(object entity)
        {
            object value = null;
            (entity as Entity)?.Row.TryGetValue(ColumnName, out value);
            return value;
        }
    }
}

namespace Act.Framework.Contacts
{
    public class ContactFieldDescriptor : ComponentModel.DBFieldDescriptor { }
}

namespace Act.Framework.Notes
{
    public class NoteFieldDescriptor : ComponentModel.DBFieldDescriptor { }
}

namespace Act.Framework.Histories
{
    public class HistoryFieldDescriptor : ComponentModel.DBFieldDescriptor { }
}

namespace Act.Framework.Activities
{
    public class ActivityFieldDescriptor : ComponentModel.DBFieldDescriptor { }
}

namespace Act.Framework.Opportunities
{
    public class OpportunityFieldDescriptor : ComponentModel.DBFieldDescriptor { }
}

namespace Act.Framework.Groups
{
    public class GroupFieldDescriptor : ComponentModel.DBFieldDescriptor { }
}
