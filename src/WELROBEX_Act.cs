/*
 * Wraps an Act! framework session behind a class with a fixed COM Guid. ActLogon opens the session
 * and turns an XML options string into sort orders, record limits and SQL filter clauses for each
 * record type, and the list calls pass these to the framework. Contacts are loaded by
 * ActGetContacts and read in turn with ActGetNextContact. Notes, histories, activities,
 * opportunities, groups and secondary contacts come back as enumerators that the caller steps with
 * ActMoveNext and ActGetCurrent, reading values as strings through ActGetValue. Field lists are
 * built per record type, sorted by display name and read with ActGetNextField. ActLogon must come
 * first, because every lookup uses its session.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Act;
using Act.Framework;
using Act.Framework.Entities;
using Act.Framework.Contacts;
using Act.Framework.Notes;
using Act.Framework.Histories;
using Act.Framework.Activities;
using Act.Framework.Opportunities;
using Act.Framework.Groups;
using Act.Shared;
using Act.Shared.Collections;
using Act.Framework.ComponentModel;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;

namespace WELROBEX
{
    /// <summary>
    /// Values count up from 0 in declaration order, as the trailing comments show, so inserting or
    /// reordering a member shifts every later number.
    /// </summary>
    public enum ACTFieldType
    {
        YesNo,          // 0 
        Character,      // 1 
        InitialCaps,    // 2 
        Lowercase,      // 3 
        Uppercase,      // 4 
        Memo,           // 5 
        Url,            // 6 
        Number,         // 7 
        Currency,       // 8 
        Decimal,        // 9 
        Date,           //10 
        Time,           //11 
        DateTime,       //12 
        AnnualEvent,    //13 
        Picture,        //14 
        Calculated,     //15 
        Email,          //16 
        Phone           //17 
    }

    [Guid("00E07494-BA71-4863-9733-EF99BA9A3C17")]
    public partial class WELROBEX_Act : ISYSCOM_Act
    {
        /// <summary>
        /// One entry of the field list that ActGetFieldsForType builds and ActGetNextField reads.
        /// Its CompareTo is what makes ArrayList.Sort order the list by display name.
        /// </summary>
        private class ACTField : IComparable
        {
            public string Name;
            public string Display;
            public int FieldType;

            public ACTField(DBFieldDescriptor field)
            {
                Name = field.Name;
                Display = field.DisplayName;
                // Kept as a plain int so that ActGetNextField can return it unchanged.
                FieldType = (int)field.ACTFieldType;
            }

            /// <summary>
            /// A null Display is checked first and returns -1, so such entries sort to the front.
            /// Otherwise the display names are compared as strings under the current culture.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (Display == null)
                    return -1;
                if (obj == null)
                    return 1;
                return Display.CompareTo(((ACTField)obj).Display);
            }
        }

        /// <summary>
        /// Session used by every call. ActLogon logs it off and then logs it on again.
        /// </summary>
        private ActFramework ACTFR = new ActFramework();
        /// <summary>
        /// ACTFieldsList and ACTFieldsIndex form a cursor. ActGetFieldsForType fills the list and
        /// resets the index, and ActGetNextField advances the index one entry per call.
        /// </summary>
        private ArrayList ACTFieldsList = new ArrayList();
        private int ACTFieldsIndex;
        /// <summary>
        /// EditDate stamps keyed by contact ID. ActGetContacts creates the table and
        /// ActSetTimeStamp fills it.
        /// </summary>
        private Hashtable htContacts;
        /// <summary>
        /// Stays at -1 until ActGetContacts sets it to 0. ActGetContactByID treats any value of 0
        /// or more as proof that listContacts is loaded.
        /// </summary>
        private int contactIndex = -1;
        private ContactList listContacts;
        /// <summary>
        /// Root element of the parsed options, or null when the options were empty or failed to
        /// parse.
        /// </summary>
        private XmlNode xmloptions;
        /// <summary>
        /// Each sort and filter array is null when the options give no usable entry, and that null
        /// is passed to the framework as is.
        /// </summary>
        private SortCriteria[] contactSort;
        private NoteSortCriteria[] noteSort;
        private HistorySortCriteria[] historySort;
        private ActivitySortCriteria activitySort;
        private SortCriteria[] opportunitySort;
        private SortCriteria[] groupSort;
        private SortCriteria[] secondarySort;
        /// <summary>
        /// Set by GetFilterMax: the configured positive limit, or int.MaxValue when there is none.
        /// </summary>
        private int maxContacts;
        private int maxNotes;
        private int maxHistories;
        private int maxActivities;
        private int maxOpportunities;
        private int maxGroups;
        private IFilterCriteria[] contactFilter;
        private IFilterCriteria[] noteFilter;
        private IFilterCriteria[] historyFilter;
        private IActivityFilterCriteria[] activityFilter;
        private IFilterCriteria[] opportunityFilter;
        private IFilterCriteria[] groupFilter;


        private void log(string s)
        {
            System.Diagnostics.Trace.WriteLine(s);
        }
        // For one with an Exception, better to use errlog
        private void errlog(string s, Exception err)
        {
            System.Diagnostics.Trace.WriteLine(s + ": " + err.Message);
        }

        /// <summary>
        /// Returns an empty string for null and otherwise the value's ToString. Text that starts
        /// with {\rtf is run through RTFParser with an HTML writer feeding a StringBuilder. Both
        /// the input and the result are traced.
        /// </summary>
        private string Object2String(object obj)
        {
            if (obj == null)
                return string.Empty;

            string s = obj.ToString();
            if (s.StartsWith(@"{\rtf"))
            {
                log("RTF++++++++++: \r\n" + s);

                StringBuilder sb = new StringBuilder();
                RTFParser rtfp = new RTFParser(new RTFConvertHTML(new StringWriter(sb)), s);

                // Only a zero result from Convert replaces the text with the HTML. Any other
                // result returns the original RTF unchanged.
                if (rtfp.Convert() == 0)
                {
                    // No errors
                    s = sb.ToString();
                }
                log("RTF-----------: \r\n" + s + "\r\n\r\n");
            }

            return s;
        }

        #region Options
        private XmlNode GetOptionNode(string name, string tab)
        {
            if (xmloptions == null)
                return null;

            return xmloptions.SelectSingleNode(
                string.Format(@"/options/{0}[@tab=""{1}""]", name, tab));
        }
        /// <summary>
        /// Gives an empty string when the option is absent, so callers never see null.
        /// </summary>
        private string GetSingleOption(string name, string tab)
        {
            XmlNode node = GetOptionNode(name, tab);
            if (node == null)
                return string.Empty;
            return node.InnerText;
        }
        /// <summary>
        /// Returns the first child of the option element. The callers walk the remaining children
        /// from here with NextSibling.
        /// </summary>
        private XmlNode GetFirstOption(string name, string tab)
        {
            XmlNode node = GetOptionNode(name, tab);
            if (node == null)
                return null;
            return node.FirstChild;
        }
        /// <summary>
        /// A missing attribute gives an empty string, which is why callers test Length rather than
        /// null.
        /// </summary>
        private string GetAttrib(XmlNode node, string name)
        {
            XmlAttribute attrib = node.Attributes[name];
            if (attrib == null)
                return string.Empty;
            return attrib.InnerText;
        }

        /// <summary>
        /// Only asc="1" sorts ascending. Any other value, including a missing attribute, sorts
        /// descending.
        /// </summary>
        private ListSortDirection GetSortOrder(XmlNode n)
        {
            string s = GetAttrib(n, "asc");
            return s.Equals("1") ? ListSortDirection.Ascending : ListSortDirection.Descending;
        }
        /// <summary>
        /// TryParse leaves 0 when parsing fails, and zero or a negative number means no limit. "50"
        /// gives 50, while "" or "-3" gives int.MaxValue.
        /// </summary>
        private int GetFilterMax(string tab)
        {
            int max;
            int.TryParse(GetSingleOption("recordcount", tab), out max);
            return max > 0 ? max : int.MaxValue;
        }

        /// <summary>
        /// Rewrites an "=" comparison clause to the operator named by the oper attribute. The
        /// clause must contain '='; otherwise IndexOf returns -1 and Remove throws. A missing or
        /// unknown oper puts the '=' back.
        /// </summary>
        private string FixCriterium(DBFieldDescriptor field, string s, XmlNode n)
        {
            string oper = GetAttrib(n, "oper");
            // eqIndex is the position of the first '='. Once the '=' is removed, eqIndex points to
            // the character that followed it, and every branch below builds the new operator
            // around that point.
            int eqIndex = s.IndexOf('=');
            s = s.Remove(eqIndex, 1);
            // Branch rules: "s.like" inserts " LIKE " and "is" inserts " IS " where the '=' was.
            // "b.equal" keeps the text up to one character before the '=' and appends =1 if "Yes"
            // occurs after it, else =0. The "d." opers insert the matching comparison in place of
            // the '='. Any other or missing oper restores the '='. An unrecognised "n." or "d."
            // name also falls back to '='.
            if (oper.StartsWith("n."))
            {
                // numeric
                string val = s.Substring(eqIndex);
                // The unquoted value replaces the original only if it parses as an
                // invariant-culture decimal. Otherwise the value keeps its quotes and is compared
                // as text.
                string num = val.Trim(new  char[]{ '\"' });    // remove quotes (") around text
                decimal parsed;
                if (decimal.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    val = num;
                // Cuts off everything from one character before the '=' onward, so a single
                // separator character is expected just before the '='. Example: the clause X ="5"
                // with n.great becomes X, then gets > and then 5, giving X>5.
                s = s.Substring(0, eqIndex - 1);
                if (oper.Equals("n.great"))
                    s += ">";
                else if (oper.Equals("n.less"))
                    s += "<";
                else if (oper.Equals("n.nless"))
                    s += ">=";
                else if (oper.Equals("n.ngreat"))
                    s += "<=";
                else if (oper.Equals("n.nequal"))
                    s += "<>";
                else
                    s += "=";
                // The value is everything that followed the '=', so any leading separator there is
                // kept in the clause.
                s += val;
            }
            else if (oper.Equals("s.like"))
            {
                // string
                s = s.Insert(eqIndex, " LIKE ");
            }
            else if (oper.Equals("is"))
            {
                // else
                s = s.Insert(eqIndex, " IS ");
            }
            else if (oper.Equals("b.equal"))
            {
                // boolean
                s = s.Substring(0, eqIndex - 1) +
                    (s.IndexOf("Yes", eqIndex) < 0 ? "=0" : "=1");
            }
            else if (oper.StartsWith("d."))
            {
                // date
                if (oper.Equals("d.great"))
                    s = s.Insert(eqIndex, ">");
                else if (oper.Equals("d.less"))
                    s = s.Insert(eqIndex, "<");
                else if (oper.Equals("d.nless"))
                    s = s.Insert(eqIndex, ">=");
                else if (oper.Equals("d.ngreat"))
                    s = s.Insert(eqIndex, "<=");
                else if (oper.Equals("d.nequal"))
                    s = s.Insert(eqIndex, "<>");
                else
                    s = s.Insert(eqIndex, "=");
            }
            else
                s = s.Insert(eqIndex, "=");

            log("Filter= " + s);
            return s;
        }

        /// <summary>
        /// Builds an Equal comparison so that the framework formats the value, then rewrites its
        /// clause with FixCriterium. The result is wrapped as static activity filter text. Unlike
        /// CreateFilterCriterium, no table aliases are substituted here.
        /// </summary>
        private IActivityFilterCriteria CreateActivityFilterCriterium(
            ActivityFieldDescriptor field, XmlNode n)
        {
            ActivityComparisonFilterCriteria comp =
                new ActivityComparisonFilterCriteria(
                    field, ComparisonFilterCriteria.Operation.Equal, n.InnerText);
            string s = FixCriterium(field, comp.GetClause(), n);
            return new ActivityStaticTextFilterCriteria(s);
        }
        private IFilterCriteria CreateFilterCriterium(DBFieldDescriptor field, XmlNode n)
        {
            // Create a comparison first (to get the correct value formatting),
            // then convert it to a static text criteria.
            ComparisonFilterCriteria comp =
                new ComparisonFilterCriteria(
                    field, ComparisonFilterCriteria.Operation.Equal, n.InnerText);
            string s = comp.GetClause();
            // SQL: change some table names to our alias.
            s = s.Replace("TBL_CONTACT", "C");
            // The aliases are substituted before FixCriterium runs, so its '=' search works on the
            // shortened text.
            s = s.Replace("TBL_GROUP", "G");
            s = FixCriterium(field, s, n);
            return new StaticTextFilterCriteria(s);
        }

        /// <summary>
        /// Needs a logged-on session, because every field name is resolved through ACTFR. When the
        /// options are empty or unparsable, xmloptions is null, every GetFirstOption returns null,
        /// all sorts and filters end up null and all limits become int.MaxValue.
        /// </summary>
        private void InitOptions(string options)
        {
            if (string.IsNullOrEmpty(options))
            {
                xmloptions = null;
            }
            else
            {
                // Any XML parse error is swallowed and treated like having no options.
                try {
                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(options);
                    xmloptions = xml.DocumentElement;
                } catch {
                    xmloptions = null;
                }
            }

            // Sorting
            XmlNode n;
            // Each child of <sorts tab="contacts"> whose name attribute resolves to a contact
            // field becomes one criterion, in document order. Children with unknown names are
            // skipped. For example, children named Company with asc="1" and then Contact give
            // Company ascending, then Contact descending.
            List<SortCriteria> cs = new List<SortCriteria>();
            n = GetFirstOption("sorts", "contacts");
            while(n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    ContactFieldDescriptor contactField =
                        ACTFR.Contacts.GetFieldDescriptor(name) as ContactFieldDescriptor;
                    if (contactField != null)
                        cs.Add(new SortCriteria(contactField, GetSortOrder(n)));
                }
                n = n.NextSibling;
            }
            // An empty list is stored as null rather than as an empty array.
            contactSort = cs.Count > 0 ? cs.ToArray() : null;

            // Same pattern as the contact sorts, but for the notesTab section and note fields.
            List<NoteSortCriteria> ns = new List<NoteSortCriteria>();
            n = GetFirstOption("sorts", "notesTab");
            while(n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    NoteFieldDescriptor fld = ACTFR.Notes.GetFieldDescriptor(name) as NoteFieldDescriptor;
                    if (fld != null)
                        ns.Add(new NoteSortCriteria(fld, GetSortOrder(n)));
                }
                n = n.NextSibling;
            }
            noteSort = ns.Count > 0 ? ns.ToArray() : null;

            // Same pattern as the contact sorts, but for the historyTab section and history
            // fields.
            List<HistorySortCriteria> hs = new List<HistorySortCriteria>();
            n = GetFirstOption("sorts", "historyTab");
            while(n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    HistoryFieldDescriptor fld = ACTFR.Histories.GetFieldDescriptor(name) as HistoryFieldDescriptor;
                    if (fld != null)
                        hs.Add(new HistorySortCriteria(fld, GetSortOrder(n)));
                }
                n = n.NextSibling;
            }
            historySort = hs.Count > 0 ? hs.ToArray() : null;

            // Activities take a single criterion: only the first child of the activitiesTab sorts
            // is read, and later siblings are ignored.
            activitySort = null;
            n = GetFirstOption("sorts", "activitiesTab");
            if (n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    ActivityFieldDescriptor fld =
                        ACTFR.Activities.GetFieldDescriptor(name) as ActivityFieldDescriptor;
                    if (fld != null)
                        activitySort = new ActivitySortCriteria(fld, GetSortOrder(n));
                }
            }

            // Same pattern as the contact sorts, but for the opportunityTab section and
            // opportunity fields.
            List<SortCriteria> os = new List<SortCriteria>();
            n = GetFirstOption("sorts", "opportunityTab");
            while (n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    OpportunityFieldDescriptor fld =
                        ACTFR.Opportunities.GetFieldDescriptor(name) as OpportunityFieldDescriptor;
                    if (fld != null)
                        os.Add(new SortCriteria(fld, GetSortOrder(n)));
                }
                n = n.NextSibling;
            }
            opportunitySort = os.Count > 0 ? os.ToArray() : null;

            // Same pattern as the contact sorts, but for the groupsTab section and group fields.
            List<SortCriteria> gs = new List<SortCriteria>();
            n = GetFirstOption("sorts", "groupsTab");
            while(n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    GroupFieldDescriptor groupField =
                        ACTFR.Groups.GetFieldDescriptor(name) as GroupFieldDescriptor;
                    if (groupField != null)
                        gs.Add(new SortCriteria(groupField, GetSortOrder(n)));
                }
                n = n.NextSibling;
            }
            groupSort = gs.Count > 0 ? gs.ToArray() : null;

            // Secondary contacts are sorted by contact fields, so names are resolved through
            // ACTFR.Contacts.
            List<SortCriteria> ss = new List<SortCriteria>();
            n = GetFirstOption("sorts", "secondaryTab");
            while(n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    ContactFieldDescriptor fld = ACTFR.Contacts.GetFieldDescriptor(name) as ContactFieldDescriptor;
                    if (fld != null)
                        ss.Add(new SortCriteria(fld, GetSortOrder(n)));
                }
                n = n.NextSibling;
            }
            secondarySort = ss.Count > 0 ? ss.ToArray() : null;

            // Max record limitations
            maxContacts = GetFilterMax("contacts");
            maxNotes = GetFilterMax("notesTab");
            maxHistories = GetFilterMax("historyTab");
            maxActivities = GetFilterMax("activitiesTab");
            maxOpportunities = GetFilterMax("opportunityTab");
            maxGroups = GetFilterMax("groupsTab");

            // Filters
            List<IFilterCriteria> cf = new List<IFilterCriteria>();
            // Each child's name picks the field, its inner text is the value to compare and its
            // oper attribute picks the operator. No cast is needed here, because the criterion
            // only needs a DBFieldDescriptor.
            n = GetFirstOption("filters", "contacts");
            while(n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    DBFieldDescriptor contactField =
                        ACTFR.Contacts.GetFieldDescriptor(name);
                    if (contactField != null)
                        cf.Add(CreateFilterCriterium(contactField, n));
                }
                n = n.NextSibling;
            }
            contactFilter = cf.Count > 0 ? cf.ToArray() : null;

            List<IFilterCriteria> nf = new List<IFilterCriteria>();
            n = GetFirstOption("filters", "notesTab");
            while(n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    DBFieldDescriptor noteField =
                        ACTFR.Notes.GetFieldDescriptor(name);
                    if (noteField != null)
                        nf.Add(CreateFilterCriterium(noteField, n));
                }
                n = n.NextSibling;
            }
            noteFilter = nf.Count > 0 ? nf.ToArray() : null;

            List<IFilterCriteria> hf = new List<IFilterCriteria>();
            n = GetFirstOption("filters", "historyTab");
            while(n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    DBFieldDescriptor histField =
                        ACTFR.Histories.GetFieldDescriptor(name);
                    if (histField != null)
                        hf.Add(CreateFilterCriterium(histField, n));
                }
                n = n.NextSibling;
            }
            historyFilter = hf.Count > 0 ? hf.ToArray() : null;

            List<IActivityFilterCriteria> af = new List<IActivityFilterCriteria>();
            n = GetFirstOption("filters", "activitiesTab");
            while(n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    ActivityFieldDescriptor activityField =
                        ACTFR.Activities.GetFieldDescriptor(name) as ActivityFieldDescriptor;
                    if (activityField != null)
                        af.Add(CreateActivityFilterCriterium(activityField, n));
                }
                n = n.NextSibling;
            }
            activityFilter = af.Count > 0 ? af.ToArray() : null;
            // If there is an activity sort/filters,
            // We CANNOT allow a select ALL, because it could take 10 years!!!,
            // So always add a filter so that the user at least has a chance to limit.
            if ((activityFilter == null) && (activitySort != null))
            {
                // With a sort but no filter, a StartTime range from ten years before today to ten
                // years after today is added, so the activity query is never unbounded.
                ActivityFieldDescriptor startTimeField =
                    ACTFR.Activities.GetFieldDescriptor("StartTime")
                        as ActivityFieldDescriptor;
                activityFilter = new IActivityFilterCriteria[] { 
                    new ActivityDateFilterCriteria(startTimeField,
                        DateTime.Today.AddYears(-10),
                        DateTime.Today.AddYears(10))
                };
            }
            else if ((activityFilter != null) && (activitySort == null))
            {
                // With a filter but no sort, StartTime descending is supplied. This is needed
                // because ActGetActivityList passes activityFilter only when activitySort is set.
                ActivityFieldDescriptor startTimeField =
                    ACTFR.Activities.GetFieldDescriptor("StartTime")
                        as ActivityFieldDescriptor;
                activitySort = new ActivitySortCriteria(startTimeField, ListSortDirection.Descending);
            }

            List<IFilterCriteria> of = new List<IFilterCriteria>();
            n = GetFirstOption("filters", "opportunityTab");
            while (n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    DBFieldDescriptor oppField =
                        ACTFR.Opportunities.GetFieldDescriptor(name);
                    if (oppField != null)
                        of.Add(CreateFilterCriterium(oppField, n));
                }
                n = n.NextSibling;
            }
            opportunityFilter = of.Count > 0 ? of.ToArray() : null;

            List<IFilterCriteria> gf = new List<IFilterCriteria>();
            n = GetFirstOption("filters", "groupsTab");
            while(n != null) {
                string name = GetAttrib(n, "name");
                if (name.Length > 0) {
                    DBFieldDescriptor groupField =
                        ACTFR.Groups.GetFieldDescriptor(name);
                    if (groupField != null)
                        gf.Add(CreateFilterCriterium(groupField, n));
                }
                n = n.NextSibling;
            }
            groupFilter = gf.Count > 0 ? gf.ToArray() : null;
        }
        #endregion

        /// <summary>
        /// Returns false when the framework reports no session after LogOn. In that case
        /// InitOptions does not run, and the sorts and filters from any earlier logon remain.
        /// Exceptions are traced and rethrown.
        /// </summary>
        public bool ActLogon(string database, string user, string password, string options)
        {
            log("ActLogon: " + database);

            try {
                // Ends any open session before logging on again.
                if(ACTFR == null)
                    ACTFR = new ActFramework();
                else if (ACTFR.IsLoggedOn)
                    ACTFR.LogOff();
            } catch(Exception err) {
                errlog("prepare logon", err);
                throw;
            }

            log("ActLogon: options= " +
                (string.IsNullOrEmpty(options) ? "<NULL>" : options));

            try {
                // A null password is sent as an empty string.
                ACTFR.LogOn(database, user, password == null ? string.Empty : password);
                log("ActLogon: Done");
                if (!ACTFR.IsLoggedOn)
                    return false;
            } catch(Exception err) {
                errlog("logon", err);
                throw;
            }

            // Runs only after a successful logon, because the field descriptors come from the live
            // session.
            InitOptions(options);

            return true;
        }
        /// <summary>
        /// Errors from LogOff are traced and swallowed, so this call does not throw.
        /// </summary>
        public void ActLogoff()
        {
            log("ActLogoff: begin");
            try {
                ACTFR.LogOff();
            } catch(Exception err) {
                errlog("logoff", err);
            }
            log("ActLogoff: Done");
        }

        /// <summary>
        /// Loads every contact matching contactFilter, sorted by contactSort. It then replaces the
        /// stamp table, dropping earlier stamps, and sets contactIndex to 0. That switches
        /// ActGetContactByID to looking contacts up in this list.
        /// </summary>
        public void ActGetContacts()
        {
            int num;
            try {
                listContacts = ACTFR.Contacts.GetContacts(contactSort, contactFilter);
                num = listContacts.Count;
            } catch(Exception err) {
                errlog("ActGetContacts", err);
                throw;
            }

            log("ActGetContacts: Done= " + num.ToString() + ", max= " + maxContacts.ToString());

            // The cap only sizes the table's initial capacity. listContacts still holds every
            // matching contact, and the limit is enforced by ActGetNextContact.
            if (num > maxContacts)
                num = maxContacts;
            htContacts = new Hashtable(num);

            contactIndex = 0;
        }
        /// <summary>
        /// Requires a prior ActGetContacts. It stops at whichever comes first, maxContacts or the
        /// end of the list. With a limit of 50 and 80 contacts, the first 50 calls return true and
        /// the 51st returns false.
        /// </summary>
        public bool ActGetNextContact(ref object obj)
        {
            log("ActGetNextContact: " + contactIndex.ToString());
            if ((contactIndex >= maxContacts) || (contactIndex >= listContacts.Count))
                return false;

            obj = listContacts[contactIndex];
            contactIndex++;
            return true;
        }
        public object ActGetContactByID(string contactid)
        {
            log("ActGetContactByID: " + contactIndex.ToString() +
                ", ID= " + (string.IsNullOrEmpty(contactid) ? "<NULL>" : contactid));

            ContactList lst;

            // After ActGetContacts has run, the ID is looked up in the loaded list, and an ID not in
            // it gives null. A malformed ID throws from the Guid constructor.
            if (contactIndex >= 0)
            {
                int i = listContacts.IndexOfKey(new Guid(contactid));
                return i < 0 ? null : listContacts[i];
            }

            // Before any contact list is loaded, the contact is fetched from the database by its
            // ID, with no sort, and an empty result gives null.
            try {
                lst = ACTFR.Contacts.GetContactsByID(null, new Guid[] { new Guid(contactid) });
                return lst.Count < 1 ? null : lst[0];
            } catch(Exception err) {
                errlog("ActGetContactByID", err);
                throw;
            }
        }
        /// <summary>
        /// The enumerator covers the contact's notes under noteSort and noteFilter. A value that is
        /// not a Contact is passed on as null by the as cast.
        /// </summary>
        public object ActGetNoteList(object contact)
        {
            try {
                return ACTFR.Notes.GetNotes(noteSort,
                    contact as Contact, noteFilter).GetEnumerator();
            } catch(Exception err) {
                errlog("ActGetNoteList", err);
                throw;
            }
        }
        public object ActGetHistoryList(object contact)
        {
            try {
                return ACTFR.Histories.GetHistories(historySort,
                    contact as Contact, historyFilter).GetEnumerator();
            } catch(Exception err) {
                errlog("ActGetHistoryList", err);
                throw;
            }
        }
        /// <summary>
        /// The branch that takes no sort also takes no filters, so activityFilter is used only when
        /// activitySort is set. InitOptions keeps the two consistent.
        /// </summary>
        public object ActGetActivityList(object contact)
        {
            try {
                // FirstInstance=N/A, Completed=All, Undated=Yes
                if (activitySort == null)
                    return ACTFR.Activities.GetActivitiesForContact(
                        contact as Contact,
                        FirstInstanceRestriction.NotApplicable).GetEnumerator();
                return ACTFR.Activities.GetActivitiesForContact(
                    activitySort, activityFilter,
                    contact as Contact,
                    FirstInstanceRestriction.NotApplicable).GetEnumerator();
            } catch(Exception err) {
                errlog("ActGetActivityList", err);
                throw;
            }
        }
        public object ActGetOpportunityList(object contact)
        {
            try {
                return ACTFR.Opportunities.GetContactOpportunities(
                    opportunitySort,
                    contact as Contact, opportunityFilter,
                    false// Group Opportunities
                    ).GetEnumerator();
            } catch(Exception err) {
                errlog("ActGetOpportunityList", err);
                throw;
            }
        }
        public object ActGetGroupList(object contact)
        {
            try {
                return ACTFR.Groups.GetGroupsByStaticContact(
                    contact as Contact, groupSort, groupFilter).GetEnumerator();
            } catch(Exception err) {
                errlog("ActGetGroupList", err);
                throw;
            }
        }
        /// <summary>
        /// Secondary contacts are sorted but never filtered.
        /// </summary>
        public object ActGetSecondaryList(object contact)
        {
            try {
                return ACTFR.Contacts.GetSecondaryContacts(
                    secondarySort, 
                    contact as Contact).GetEnumerator();
            } catch(Exception err) {
                errlog("ActGetSecondaryList", err);
                throw;
            }
        }

        /// <summary>
        /// Picks the field descriptors by the object's runtime type. A null name on a Contact
        /// returns its ID. An unknown type, an unknown name or a lookup exception gives an empty
        /// string. The value itself goes through Object2String, so RTF comes back as HTML.
        /// </summary>
        public string ActGetValue(object obj, string name)
        {
            DBFieldDescriptor field;
            try {
                if (obj is Contact)
                {
                    if (name == null)
                        return (obj as Entity).ID.ToString();

                    field = ACTFR.Contacts.GetFieldDescriptor(name);
                }
                else if (obj is Note)
                    field = ACTFR.Notes.GetFieldDescriptor(name);
                else if (obj is History)
                    field = ACTFR.Histories.GetFieldDescriptor(name);
                else if (obj is Activity)
                    field = ACTFR.Activities.GetFieldDescriptor(name);
                else if (obj is Opportunity)
                    field = ACTFR.Opportunities.GetFieldDescriptor(name);
                else if (obj is Group)
                    field = ACTFR.Groups.GetFieldDescriptor(name);
                else
                    field = null;
            } catch(Exception err) {
                errlog("ActGetValue", err);
                return string.Empty;
            }

            if (field != null)
                return Object2String(field.GetValue(obj));
            return string.Empty;
        }

        /// <summary>
        /// The argument is expected to be an enumerator from one of the ActGet...List calls. Any
        /// exception, including the one raised when it is not an enumerator, is traced and returns
        /// false.
        /// </summary>
        public bool ActMoveNext(ref object obj)
        {
            try {
                return (obj as IEnumerator).MoveNext();
            } catch(Exception err) {
                errlog("ActMoveNext", err);
                return false;
            }
        }
        /// <summary>
        /// Unlike ActMoveNext, exceptions here are traced and rethrown.
        /// </summary>
        public object ActGetCurrent(object obj)
        {
            try {
                return (obj as IEnumerator).Current;
            } catch(Exception err) {
                errlog("ActGetCurrent", err);
                throw;
            }
        }

        /// <summary>
        /// Maps the runtime type to type codes 0 to 5, the same codes ActGetFieldsForType takes.
        /// Any other object empties the list, so ActGetNextField returns -1 at once.
        /// </summary>
        public void ActGetFields(object obj, string exclude_fields)
        {
            int type;

            if (obj is Contact)
                type = 0;
            else if (obj is Note)
                type = 1;
            else if (obj is History)
                type = 2;
            else if (obj is Activity)
                type = 3;
            else if (obj is Opportunity)
                type = 4;
            else if (obj is Group)
                type = 5;
            else
            {
                ACTFieldsList.Clear();
                ACTFieldsIndex = 0;
                return;
            }

            ActGetFieldsForType(type, exclude_fields);
        }
        /// <summary>
        /// Type codes: 0 contact, 1 note, 2 history, 3 activity, 4 opportunity, 5 group, 6
        /// secondary contact. The list is cleared first, so an unknown code or a failed descriptor
        /// lookup leaves it empty.
        /// </summary>
        public void ActGetFieldsForType(int type, string exclude_fields)
        {
            if (exclude_fields == null)
                exclude_fields = string.Empty;
            ACTFieldsList.Clear();
            ACTFieldsIndex = 0;

            DBFieldDescriptor[] desc;
            try {
                switch(type) {
                case 0: desc = ACTFR.Contacts.GetFieldDescriptors();           break;
                case 1: desc = ACTFR.Notes.GetFieldDescriptors();              break;
                case 2: desc = ACTFR.Histories.GetFieldDescriptors();          break;
                case 3: desc = ACTFR.Activities.GetFieldDescriptors();         break;
                case 4: desc = ACTFR.Opportunities.GetFieldDescriptors();      break;
                case 5: desc = ACTFR.Groups.GetFieldDescriptors();             break;
                case 6: desc = ACTFR.Contacts.GetSecondaryContactFieldDescriptors(); break;
                default: desc = null;                                          break;
                }
            } catch(Exception err) {
                errlog("ActGetFields", err);
                return;
            }

            if (desc == null)
                return;

            // Names to exclude may be separated by commas, semicolons or spaces. Padding both the
            // list and the field name with spaces makes the match whole-name only. "Phone,Fax"
            // becomes " Phone Fax ", which excludes Phone but not Phone2. The match is on Name,
            // not Display, and is case-sensitive.
            exclude_fields = ' ' + exclude_fields + ' ';
            exclude_fields = exclude_fields.Replace(',', ' ');
            exclude_fields = exclude_fields.Replace(';', ' ');

            int i = desc.GetLength(0);
            ACTFieldsList.Capacity = i;
            // Walks the descriptors from last to first. The order does not matter, because the
            // list is sorted afterwards.
            while(i > 0) {
                --i;
                DBFieldDescriptor field = desc[i];
                // For secondary contacts, each descriptor's table, column, names, types and
                // category are traced.
                if (type == 6)
                {
                    log("FIELD: " +
                        field.TableName + "," +
                        field.ColumnName + "," +
                        field.Name + "," +
                        field.DisplayName + "," +
                        field.ACTFieldType.ToString() + "," +
                        field.PropertyType.ToString() + "," +
                        field.ComponentType.ToString() + "," +
                        field.Category);
                }
                if (!exclude_fields.Contains(' ' + field.Name + ' '))
                    ACTFieldsList.Add(new ACTField(field));
            }

            // Orders the entries by display name through ACTField.CompareTo.
            ACTFieldsList.Sort();
        }
        /// <summary>
        /// Rewinds the cursor without rebuilding the list, so the same fields can be read again.
        /// </summary>
        public void ActFieldsReset()
        {
            ACTFieldsIndex = 0;
        }
        /// <summary>
        /// Fills name and display and returns the field type as an int. Once the list is exhausted
        /// it returns -1 and leaves the ref arguments untouched.
        /// </summary>
        public int ActGetNextField(ref string name, ref string display)
        {
            if (ACTFieldsIndex >= ACTFieldsList.Count)
                return -1;
            ACTField f = ACTFieldsList[ACTFieldsIndex] as ACTField;
            name = f.Name;
            display = f.Display;
            ACTFieldsIndex++;
            return f.FieldType;
        }

        /// <summary>
        /// The stamp is the contact's EditDate. Once a contact list is loaded, it is also kept in
        /// the table under the contact's ID, for ActGetTimeStamp.
        /// </summary>
        public string ActSetTimeStamp(object contact)
        {
            try {
                string stamp = ActGetValue(contact, "EditDate");
                if (htContacts != null)
                    htContacts[(contact as Contact).ID] = stamp;
                return stamp;
            } catch(Exception err) {
                errlog("ActSetTimeStamp", err);
                throw;
            }
        }
        /// <summary>
        /// Before any contact list is loaded, the EditDate is read fresh. After that, the stamp
        /// stored by ActSetTimeStamp is returned. A contact that was never stamped has no entry, so
        /// the null from the table makes ToString throw, which is traced and rethrown.
        /// </summary>
        public string ActGetTimeStamp(object contact)
        {
            try {
                return (listContacts == null) ? ActSetTimeStamp(contact) :
                    htContacts[(contact as Contact).ID].ToString();
            } catch(Exception err) {
                errlog("ActGetTimeStamp", err);
                throw;
            }
        }
        /// <summary>
        /// Maps a contact field name to its display name. An unknown name gives an empty string,
        /// and exceptions are traced and rethrown.
        /// </summary>
        public string ActGetContactDisplay(string name)
        {
            try {
                DBFieldDescriptor f = ACTFR.Contacts.GetFieldDescriptor(name);
                return (f == null) ? string.Empty : f.DisplayName;
            } catch(Exception err) {
                errlog("ActGetContactDisplay", err);
                throw;
            }
        }
    }
}
