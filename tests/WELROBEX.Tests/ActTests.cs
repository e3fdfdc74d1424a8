/*
 * Runs WELROBEX_Act through ISYSCOM_Act against a temporary SQLite file that each test builds from
 * schema.sql plus the rows below. xUnit makes a new instance for each test, so the constructor
 * builds a fresh database and Dispose logs off and deletes it. Options are XML: sorts, filters and
 * recordcount elements, each tied to a list by its tab attribute. The helpers log on and read back
 * the contacts' last names, walk a record list, build one filter element, or drain the field list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using WELROBEX;
using Xunit;

/// <summary>
/// Each test gets its own database, made from schema.sql and the rows below, and a fresh
/// WELROBEX_Act used as the host uses it, through ISYSCOM_Act.
/// </summary>
public class ActTests : IDisposable
{
    /// <summary>
    /// Adams's ID. Baker's and Clark's differ only in the last character (b, c), so replacing 'a'
    /// with 'b' gives Baker's ID.
    /// </summary>
    private const string Adams = "00000000-0000-0000-0000-00000000000a";
    /// <summary>
    /// Notes 1 to 3 belong to Adams and note 4 to Baker. The history, opportunity, group and
    /// secondary rows are copied from TBL_NOTE with one ID segment swapped, so they carry the same
    /// Call/Mail text. Opportunity amounts are 100 times the rowid (100, 200, 300, 400). Adams is a
    /// member of groups 1 to 3 only. Activity dates are yesterday, tomorrow, 1990 and now.
    /// </summary>
    private const string Rows = @"
INSERT INTO TBL_CONTACT (ID, EDITDATE, LASTNAME, FIRSTNAME, CITY, EMPLOYEES, ACTIVE, BIRTHDAY, COMMENTS) VALUES
 ('00000000-0000-0000-0000-00000000000a', '2026-01-01 10:00:00', 'Adams', 'Ann', 'Boston', 10, 1, '1980-01-01 00:00:00', '{\rtf1\ansi Hi {\b there}}'),
 ('00000000-0000-0000-0000-00000000000b', '2026-02-01 10:00:00', 'Baker', 'Bob', 'Chicago', 50, 0, '1990-06-15 00:00:00', '{\rtf1 {broken'),
 ('00000000-0000-0000-0000-00000000000c', '2026-03-01 10:00:00', 'Clark', 'Cy', 'Boston', 200, 1, '2000-12-31 00:00:00', NULL);
INSERT INTO TBL_NOTE VALUES ('00000000-0000-0000-0001-000000000001', '00000000-0000-0000-0000-00000000000a', '2026-01-01 00:00:00', 'Call A'),
 ('00000000-0000-0000-0001-000000000002', '00000000-0000-0000-0000-00000000000a', '2026-01-02 00:00:00', 'Call B'),
 ('00000000-0000-0000-0001-000000000003', '00000000-0000-0000-0000-00000000000a', '2026-01-03 00:00:00', 'Mail C'),
 ('00000000-0000-0000-0001-000000000004', '00000000-0000-0000-0000-00000000000b', '2026-01-04 00:00:00', 'Call D');
INSERT INTO TBL_HISTORY SELECT replace(ID, '-0001-', '-0002-'), CONTACTID, NOTEDATE, REGARDING, 'Done' FROM TBL_NOTE;
INSERT INTO TBL_ACTIVITY VALUES ('00000000-0000-0000-0003-000000000001', '00000000-0000-0000-0000-00000000000a', datetime('now', '-1 day'), 'Call A'),
 ('00000000-0000-0000-0003-000000000002', '00000000-0000-0000-0000-00000000000a', datetime('now', '+1 day'), 'Call B'),
 ('00000000-0000-0000-0003-000000000003', '00000000-0000-0000-0000-00000000000a', '1990-01-01 00:00:00', 'Call C'),
 ('00000000-0000-0000-0003-000000000004', '00000000-0000-0000-0000-00000000000a', datetime('now'), 'Mail D');
INSERT INTO TBL_OPPORTUNITY SELECT replace(ID, '-0001-', '-0004-'), CONTACTID, REGARDING, 100 * rowid, 'Open' FROM TBL_NOTE;
INSERT INTO TBL_GROUP SELECT replace(ID, '-0001-', '-0005-'), REGARDING, 'Group ' || rowid FROM TBL_NOTE;
INSERT INTO TBL_GROUPMEMBER SELECT replace(ID, '-0001-', '-0005-'), '00000000-0000-0000-0000-00000000000a' FROM TBL_NOTE WHERE rowid < 4;
INSERT INTO TBL_SECONDARY SELECT replace(ID, '-0001-', '-0006-'), CONTACTID, REGARDING, 'X', '555' FROM TBL_NOTE;";

    /// <summary>
    /// A new GUID file name keeps parallel tests from sharing a database.
    /// </summary>
    private readonly string database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    private readonly ISYSCOM_Act act = new WELROBEX_Act();

    public ActTests()
    {
        Execute(File.ReadAllText("schema.sql") + Rows);
    }

    public void Dispose()
    {
        act.ActLogoff();
        // Pooled connections can keep the file open, which would make deleting it fail.
        SqliteConnection.ClearAllPools();
        File.Delete(database);
    }

    private void Execute(string sql)
    {
        // No open mode is given, so the connection creates the file when it does not exist yet;
        // this is how the constructor's first call makes the database.
        using var connection = new SqliteConnection("Data Source=" + database);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private List<string> Contacts(string options)
    {
        Assert.True(act.ActLogon(database, "user", "", options));
        act.ActGetContacts();
        var names = new List<string>();
        object contact = null;
        while (act.ActGetNextContact(ref contact))
            names.Add(act.ActGetValue(contact, "LastName"));
        return names;
    }

    private List<string> Walk(object list)
    {
        var values = new List<string>();
        while (act.ActMoveNext(ref list))
        {
            object record = act.ActGetCurrent(list);
            // Secondary contacts come back as Contact objects and are read by LastName. Other
            // records give Regarding plus Name; a field a record lacks reads as "", so only one
            // part shows. For example, a group row gives "" + "Call A".
            values.Add(act.ActGetValue(record, record is Act.Framework.Contacts.Contact ? "LastName" : "Regarding")
                + act.ActGetValue(record, "Name"));
        }
        return values;
    }

    private static string Filter(string tab, string name, string oper, string value)
    {
        return "<filters tab=\"" + tab + "\"><f name=\"" + name + "\" oper=\"" + oper + "\">" + value + "</f></filters>";
    }

    [Fact]
    public void LogonTakesNullPasswordAndBadOptionsAndLogoffCloses()
    {
        // A missing file makes ActLogon throw rather than return false.
        Assert.ThrowsAny<Exception>(() => act.ActLogon(database + ".missing", "user", "", null));
        // A null password and options XML that stops halfway still let the logon succeed.
        Assert.True(act.ActLogon(database, "user", null, "<options><sorts"));
        act.ActGetContacts();
        object contact = null;
        Assert.True(act.ActGetNextContact(ref contact));
        act.ActLogoff();
        // After logoff the contact list can no longer be read.
        Assert.ThrowsAny<Exception>(() => act.ActGetContacts());
    }

    [Fact]
    public void ContactsAreSortedFilteredAndCounted()
    {
        // City like Bos% keeps Adams and Clark; asc="0" sorts them descending, so Clark comes
        // first.
        Assert.Equal(new[] { "Clark", "Adams" }, Contacts("<options><sorts tab=\"contacts\"><s name=\"LastName\" asc=\"0\"/></sorts>" +
            Filter("contacts", "City", "s.like", "Bos%") + "</options>"));
        // recordcount keeps only the first two of the ascending list.
        Assert.Equal(new[] { "Adams", "Baker" }, Contacts("<options><sorts tab=\"contacts\"><s name=\"LastName\" asc=\"1\"/></sorts>" +
            "<recordcount tab=\"contacts\">2</recordcount></options>"));
        // A recordcount that is not a number is ignored, so all three contacts come back.
        Assert.Equal(3, Contacts("<options><recordcount tab=\"contacts\">x</recordcount></options>").Count);
    }

    /// <summary>
    /// Employees are 10, 50 and 200, and birthdays are 1980, 1990-06-15 and 2000. For example,
    /// n.nless 50 keeps the values not below 50, that is Baker and Clark. "is" with an empty value
    /// matches Clark's NULL comments, and an empty operator on City works as equality.
    /// </summary>
    [Theory]
    [InlineData("Employees", "n.great", "50", "Clark")]
    [InlineData("Employees", "n.less", "50", "Adams")]
    [InlineData("Employees", "n.nless", "50", "Baker Clark")]
    [InlineData("Employees", "n.ngreat", "50", "Adams Baker")]
    [InlineData("Employees", "n.nequal", "50", "Adams Clark")]
    [InlineData("Employees", "n.equal", "50", "Baker")]
    [InlineData("City", "s.like", "%cag%", "Baker")]
    [InlineData("Comments", "is", "", "Clark")]
    [InlineData("Active", "b.equal", "Yes", "Adams Clark")]
    [InlineData("Birthday", "d.great", "1990-06-15 00:00:00", "Clark")]
    [InlineData("Birthday", "d.less", "1990-06-15 00:00:00", "Adams")]
    [InlineData("Birthday", "d.nless", "1990-06-15 00:00:00", "Baker Clark")]
    [InlineData("Birthday", "d.ngreat", "1990-06-15 00:00:00", "Adams Baker")]
    [InlineData("Birthday", "d.nequal", "1990-06-15 00:00:00", "Adams Clark")]
    [InlineData("Birthday", "d.equal", "1990-06-15 00:00:00", "Baker")]
    [InlineData("City", "", "Chicago", "Baker")]
    public void FilterOperatorsApply(string name, string oper, string value, string expected)
    {
        Assert.Equal(expected, string.Join(" ", Contacts("<options>" + Filter("contacts", name, oper, value) + "</options>")));
    }

    [Fact]
    public void ContactByIdBeforeAndAfterTheListIsLoaded()
    {
        Assert.True(act.ActLogon(database, "user", "", null));
        Assert.Equal("Adams", act.ActGetValue(act.ActGetContactByID(Adams), "LastName"));
        Assert.Null(act.ActGetContactByID(Guid.NewGuid().ToString()));
        act.ActGetContacts();
        object contact = null;
        act.ActGetNextContact(ref contact);
        // Once the list is loaded, the same object is returned, not a new read.
        Assert.Same(contact, act.ActGetContactByID(Adams));
        Assert.Null(act.ActGetContactByID(Guid.NewGuid().ToString()));
    }

    [Fact]
    public void RecordListsFollowTheirTabs()
    {
        // No asc attribute is given, so every list is expected newest or largest first. Each tab
        // filters Call% on Regarding, except opportunities and groups, which filter on Name.
        string options = "<options>";
        foreach (var (tab, sort) in new[] { ("notesTab", "Date"), ("historyTab", "Date"), ("activitiesTab", "StartTime"),
            ("opportunityTab", "Amount"), ("groupsTab", "Name"), ("secondaryTab", "LastName") })
            options += "<sorts tab=\"" + tab + "\"><s name=\"" + sort + "\"/></sorts>" +
                Filter(tab, tab == "opportunityTab" || tab == "groupsTab" ? "Name" : "Regarding", "s.like", "Call%");
        Assert.True(act.ActLogon(database, "user", "", options + "</options>"));
        object adams = act.ActGetContactByID(Adams);
        Assert.Equal(new[] { "Call B", "Call A" }, Walk(act.ActGetNoteList(adams)));
        Assert.Equal(new[] { "Call B", "Call A" }, Walk(act.ActGetHistoryList(adams)));
        // Start times sort descending: tomorrow's Call B, yesterday's Call A, then the 1990 Call
        // C. Mail D is filtered out.
        Assert.Equal(new[] { "Call B", "Call A", "Call C" }, Walk(act.ActGetActivityList(adams)));
        Assert.Equal(new[] { "Call B", "Call A" }, Walk(act.ActGetOpportunityList(adams)));
        Assert.Equal(new[] { "Call B", "Call A" }, Walk(act.ActGetGroupList(adams)));
        // The secondary list is sorted by LastName but not narrowed by its filter, so Mail C
        // stays.
        Assert.Equal(new[] { "Mail C", "Call B", "Call A" }, Walk(act.ActGetSecondaryList(adams)));
    }

    [Fact]
    public void ActivitySortOrFilterAloneGetsTheOther()
    {
        // A sort given alone brings in a filter that leaves out the 1990 activity. The remaining
        // three come in ascending start time: yesterday, now, tomorrow.
        Assert.True(act.ActLogon(database, "user", "", "<options><sorts tab=\"activitiesTab\"><s name=\"StartTime\" asc=\"1\"/></sorts></options>"));
        Assert.Equal(new[] { "Call A", "Mail D", "Call B" }, Walk(act.ActGetActivityList(act.ActGetContactByID(Adams))));
        // A filter given alone gets a descending start-time sort, so the three Call activities
        // come back newest first.
        Assert.True(act.ActLogon(database, "user", "", "<options>" + Filter("activitiesTab", "Regarding", "s.like", "Call%") + "</options>"));
        Assert.Equal(new[] { "Call B", "Call A", "Call C" }, Walk(act.ActGetActivityList(act.ActGetContactByID(Adams))));
    }

    [Fact]
    public void ValuesAsText()
    {
        Assert.True(act.ActLogon(database, "user", "", null));
        object adams = act.ActGetContactByID(Adams);
        Assert.Equal("Adams", act.ActGetValue(adams, "LastName"));
        Assert.Equal(Adams, act.ActGetValue(adams, null));
        // RTF comments come back converted to HTML.
        Assert.Equal("Hi <span style=\"font-weight:bold;\">there</span>", act.ActGetValue(adams, "Comments"));
        // Baker's comments are not valid RTF and come back as the raw text.
        Assert.Equal(@"{\rtf1 {broken", act.ActGetValue(act.ActGetContactByID(Adams.Replace('a', 'b')), "Comments"));
        // An unknown field name and an object that is not a record both give "".
        Assert.Equal("", act.ActGetValue(adams, "Nope"));
        Assert.Equal("", act.ActGetValue("not a record", "LastName"));
    }

    private List<string> Fields()
    {
        var fields = new List<string>();
        string name = null, display = null;
        int type;
        // The number returned is the field's type, and a negative number ends the list.
        while ((type = act.ActGetNextField(ref name, ref display)) >= 0)
            fields.Add(name + "/" + display + "/" + type);
        return fields;
    }

    [Fact]
    public void FieldListsAreSortedWithoutTheExcluded()
    {
        Assert.True(act.ActLogon(database, "user", "", null));
        // The exclusion text mixes ';' and ',' separators. City and Employees are missing from the
        // result, and the rest come in alphabetical order without the ID.
        act.ActGetFields(act.ActGetContactByID(Adams), "City;Phone,Company Employees");
        var expected = new[] { "Active/Active/0", "Birthday/Birthday/10", "Comments/Comments/5",
            "EditDate/Edit Date/12", "FirstName/First Name/1", "LastName/Last Name/1" };
        Assert.Equal(expected, Fields());
        // Resetting rewinds the same list, so draining it again gives the same fields.
        act.ActFieldsReset();
        Assert.Equal(expected, Fields());
        // A type number loads a field list without a record; type 6 gives the three fields shown,
        // and type 7 gives none.
        act.ActGetFieldsForType(6, null);
        Assert.Equal(new[] { "FirstName/First Name/1", "LastName/Last Name/1", "Phone/Phone/17" }, Fields());
        act.ActGetFields("not a record", null);
        Assert.Empty(Fields());
        act.ActGetFieldsForType(7, null);
        Assert.Empty(Fields());
    }

    [Fact]
    public void TimeStampsAreKeptOnceTheListIsLoaded()
    {
        Assert.True(act.ActLogon(database, "user", "", null));
        // Before the list is loaded, the stamp is read from the database.
        Assert.Equal("2026-01-01 10:00:00", act.ActGetTimeStamp(act.ActGetContactByID(Adams)));
        act.ActGetContacts();
        object contact = null;
        act.ActGetNextContact(ref contact);
        Assert.Equal("2026-01-01 10:00:00", act.ActSetTimeStamp(contact));
        // The stamp kept for the loaded contact does not follow later changes to EDITDATE.
        Execute("UPDATE TBL_CONTACT SET EDITDATE = '2026-12-01 00:00:00'");
        Assert.Equal("2026-01-01 10:00:00", act.ActGetTimeStamp(contact));
    }

    [Fact]
    public void ContactDisplayNames()
    {
        Assert.True(act.ActLogon(database, "user", "", null));
        // An unknown field gives "" rather than null.
        Assert.Equal("Last Name", act.ActGetContactDisplay("LastName"));
        Assert.Equal("", act.ActGetContactDisplay("Nope"));
    }
}
