// Stand-in for the host CRM program's Act framework: one manager a kind of record, reading the
// stand-in's SQLite tables. Contacts are read FROM TBL_CONTACT C and groups FROM TBL_GROUP G,
// the aliases that WELROBEX_Act writes into its filter clauses.
using System;
using System.Linq;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Microsoft.Data.Sqlite;
using Act.Shared.Collections;

namespace Act.Framework.Contacts
{
    public class ContactManager : EntityManager<Contact, ContactFieldDescriptor>
    {
        internal ContactManager(SqliteConnection connection) : base(connection, "TBL_CONTACT") { }

        public ContactList GetContacts(SortCriteria[] sorts, IFilterCriteria[] filters)
        {
            return new ContactList(Select("TBL_CONTACT C", "C", "1=1", sorts, filters));
        }

        public ContactList GetContactsByID(SortCriteria[] sorts, Guid[] ids)
        {
            return new ContactList(Select("TBL_CONTACT C", "C",
                "C.ID IN (" + string.Join(", ", ids.Select((id, i) => "$p" + i)) + ")", sorts, null,
                ids.Select(id => (object)id.ToString()).ToArray()));
        }

        public Contact[] GetSecondaryContacts(SortCriteria[] sorts, Contact contact)
        {
            return Select("TBL_SECONDARY", "TBL_SECONDARY", "CONTACTID = $p0", sorts, null, contact.ID.ToString());
        }

        public DBFieldDescriptor[] GetSecondaryContactFieldDescriptors()
        {
            return Fields("TBL_SECONDARY", null);
        }
    }
}

namespace Act.Framework.Notes
{
    public class NoteManager : EntityManager<Note, NoteFieldDescriptor>
    {
        internal NoteManager(SqliteConnection connection) : base(connection, "TBL_NOTE") { }

        public Note[] GetNotes(NoteSortCriteria[] sorts, Contact contact, IFilterCriteria[] filters)
        {
            return Select("TBL_NOTE", "TBL_NOTE", "CONTACTID = $p0", sorts, filters, contact.ID.ToString());
        }
    }
}

namespace Act.Framework.Histories
{
    public class HistoryManager : EntityManager<History, HistoryFieldDescriptor>
    {
        internal HistoryManager(SqliteConnection connection) : base(connection, "TBL_HISTORY") { }

        public History[] GetHistories(HistorySortCriteria[] sorts, Contact contact, IFilterCriteria[] filters)
        {
            return Select("TBL_HISTORY", "TBL_HISTORY", "CONTACTID = $p0", sorts, filters, contact.ID.ToString());
        }
    }
}

namespace Act.Framework.Activities
{
    public class ActivityManager : EntityManager<Activity, ActivityFieldDescriptor>
    {
        internal ActivityManager(SqliteConnection connection) : base(connection, "TBL_ACTIVITY") { }

        public Activity[] GetActivitiesForContact(Contact contact, FirstInstanceRestriction restriction)
        {
            return GetActivitiesForContact(null, null, contact, restriction);
        }

        public Activity[] GetActivitiesForContact(ActivitySortCriteria sort, IActivityFilterCriteria[] filters,
            Contact contact, FirstInstanceRestriction restriction)
        {
            return Select("TBL_ACTIVITY", "TBL_ACTIVITY", "CONTACTID = $p0",
                sort == null ? null : new SortCriteria[] { sort }, filters, contact.ID.ToString());
        }
    }
}

namespace Act.Framework.Opportunities
{
    public class OpportunityManager : EntityManager<Opportunity, OpportunityFieldDescriptor>
    {
        internal OpportunityManager(SqliteConnection connection) : base(connection, "TBL_OPPORTUNITY") { }

        /// <summary>
        /// The opportunities linked to the contact; the stand-in has no group opportunities.
        /// </summary>
        public Opportunity[] GetContactOpportunities(SortCriteria[] sorts, Contact contact,
            IFilterCriteria[] filters, bool groupOpportunities)
        {
            return Select("TBL_OPPORTUNITY", "TBL_OPPORTUNITY", "CONTACTID = $p0", sorts, filters, contact.ID.ToString());
        }
    }
}

namespace Act.Framework.Groups
{
    public class GroupManager : EntityManager<Group, GroupFieldDescriptor>
    {
        internal GroupManager(SqliteConnection connection) : base(connection, "TBL_GROUP") { }

        /// <summary>
        /// The groups that hold the contact as a static member (TBL_GROUPMEMBER).
        /// </summary>
        public Group[] GetGroupsByStaticContact(Contact contact, SortCriteria[] sorts, IFilterCriteria[] filters)
        {
            return Select("TBL_GROUP G JOIN TBL_GROUPMEMBER M ON M.GROUPID = G.ID", "G",
                "M.CONTACTID = $p0", sorts, filters, contact.ID.ToString());
        }
    }
}
