// Stand-in for the host CRM program's Act framework: it keeps the records in an SQLite file and
// holds only what WELROBEX_Act calls. Sign-in belongs to the host, so user and password are not
// checked.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Act.Framework.Activities;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.Notes;
using Act.Framework.Opportunities;
using Act.Shared.Collections;

namespace Act.Framework
{
    public class ActFramework
    {
        private SqliteConnection connection;

        public bool IsLoggedOn => connection != null;
        public ContactManager Contacts { get; private set; }
        public NoteManager Notes { get; private set; }
        public HistoryManager Histories { get; private set; }
        public ActivityManager Activities { get; private set; }
        public OpportunityManager Opportunities { get; private set; }
        public GroupManager Groups { get; private set; }

        /// <summary>
        /// Opens an existing database file read-write; a missing file throws.
        /// </summary>
        public void LogOn(string database, string user, string password)
        {
            var open = new SqliteConnection(new SqliteConnectionStringBuilder {
                DataSource = database, Mode = SqliteOpenMode.ReadWrite }.ToString());
            open.Open();
            connection = open;
            Contacts = new ContactManager(open);
            Notes = new NoteManager(open);
            Histories = new HistoryManager(open);
            Activities = new ActivityManager(open);
            Opportunities = new OpportunityManager(open);
            Groups = new GroupManager(open);
        }

        public void LogOff()
        {
            connection?.Dispose();
            connection = null;
        }
    }

    /// <summary>
    /// Reads one table's records and its fields (TBL_FIELD) over the framework's connection.
    /// </summary>
    public abstract class EntityManager<TEntity, TField>
        where TEntity : Entity, new() where TField : DBFieldDescriptor, new()
    {
        private readonly SqliteConnection connection;
        private readonly string table;

        internal EntityManager(SqliteConnection connection, string table)
        {
            this.connection = connection;
            this.table = table;
        }

        public DBFieldDescriptor GetFieldDescriptor(string name)
        {
            return name == null ? null : Fields(table, name).FirstOrDefault();
        }

        public DBFieldDescriptor[] GetFieldDescriptors()
        {
            return Fields(table, null);
        }

        /// <summary>
        /// The fields of a table, or only the one with that NAME.
        /// </summary>
        internal DBFieldDescriptor[] Fields(string tableName, string name)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT TABLENAME, COLUMNNAME, NAME, DISPLAYNAME, FIELDTYPE FROM TBL_FIELD" +
                " WHERE TABLENAME = $table" + (name == null ? "" : " AND NAME = $name") + " ORDER BY rowid";
            cmd.Parameters.AddWithValue("$table", tableName);
            if (name != null)
                cmd.Parameters.AddWithValue("$name", name);
            var fields = new List<DBFieldDescriptor>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                fields.Add(new TField {
                    TableName = reader.GetString(0), ColumnName = reader.GetString(1),
                    Name = reader.GetString(2), DisplayName = reader.IsDBNull(3) ? null : reader.GetString(3),
                    ACTFieldType = reader.GetInt32(4), ComponentType = typeof(TEntity) });
            return fields.ToArray();
        }

        /// <summary>
        /// SELECT alias.* FROM from WHERE where, each filter's clause ANDed in, ordered by the
        /// sorts in turn; args are bound to $p0, $p1, ...
        /// </summary>
        internal TEntity[] Select(string from, string alias, string where,
            SortCriteria[] sorts, IEnumerable<IFilterCriteria> filters, params object[] args)
        {
            var sql = new StringBuilder("SELECT " + alias + ".* FROM " + from + " WHERE " + where);
            foreach (IFilterCriteria filter in filters ?? Enumerable.Empty<IFilterCriteria>())
                sql.Append(" AND (").Append(filter.GetClause()).Append(')');
            if (sorts != null && sorts.Length > 0)
                sql.Append(" ORDER BY ").Append(string.Join(", ", sorts.Select(s =>
                    alias + ".\"" + s.Field.ColumnName.Replace("\"", "\"\"") + "\"" +
                    (s.Direction == ListSortDirection.Descending ? " DESC" : ""))));

            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql.ToString();
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("$p" + i, args[i]);
            var list = new List<TEntity>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var entity = new TEntity();
                entity.Load(reader);
                list.Add(entity);
            }
            return list.ToArray();
        }
    }
}
