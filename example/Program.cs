// Does the host program's part: creates WELROBEX_Act, uses it through ISYSCOM_Act and prints
// what it reads. Usage: <database> <user> [<password>] [<options.xml>]
using System;
using System.IO;
using WELROBEX;

// The reader is reached only through ISYSCOM_Act, the interface the host program sees.
ISYSCOM_Act act = new WELROBEX_Act();
// Password and options become null when they are left out. The fourth argument is a file path, and
// the file's text is passed as the options.
act.ActLogon(args[0], args[1], args.Length > 2 ? args[2] : null,
    args.Length > 3 ? File.ReadAllText(args[3]) : null);

// Walks the field list that was loaded last, so ActGetFields or ActGetFieldsForType has to be
// called first.
void PrintFields(object record, string indent)
{
    string name = null, display = null;
    // ActGetNextField hands back name and display through ref and gives a negative number once the
    // list is used up.
    while (act.ActGetNextField(ref name, ref display) >= 0)
        Console.WriteLine(indent + display + " = " + act.ActGetValue(record, name));
}

void PrintList(string title, object list, bool secondary)
{
    // ActMoveNext advances the list held in the ref variable and gives false at the end, so its
    // first call moves onto the first record.
    while (act.ActMoveNext(ref list))
    {
        object record = act.ActGetCurrent(list);
        Console.WriteLine("  " + title + ":");
        // Secondary records take their field list by type number, and the others take theirs from
        // the record itself.
        if (secondary)
            act.ActGetFieldsForType(6, null);
        else
            act.ActGetFields(record, null);
        PrintFields(record, "    ");
    }
}

string firstId = null;
object contact = null;
act.ActGetContacts();
while (act.ActGetNextContact(ref contact))
{
    // A null field name gives the record's ID.
    string id = act.ActGetValue(contact, null);
    firstId ??= id;
    Console.WriteLine("Contact " + id + " (stamp " + act.ActSetTimeStamp(contact) + ")");
    act.ActGetFields(contact, null);
    PrintFields(contact, "  ");
    PrintList("Note", act.ActGetNoteList(contact), false);
    PrintList("History", act.ActGetHistoryList(contact), false);
    PrintList("Activity", act.ActGetActivityList(contact), false);
    PrintList("Opportunity", act.ActGetOpportunityList(contact), false);
    PrintList("Group", act.ActGetGroupList(contact), false);
    PrintList("Secondary contact", act.ActGetSecondaryList(contact), true);
}

// Once the contact list is loaded, the lookup by ID returns that list's contact, so the stamp kept
// during the loop is read back.
if (firstId != null)
    Console.WriteLine("First contact's stamp: " + act.ActGetTimeStamp(act.ActGetContactByID(firstId)));
Console.WriteLine("LastName is shown as: " + act.ActGetContactDisplay("LastName"));
act.ActLogoff();
