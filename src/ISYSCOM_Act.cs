/*
 * Declares a COM interface, fixed by its Guid, with members for logon, contact lookup, per-contact
 * lists, field enumeration and timestamps; implementations are not shown here.
 */
using System;
using System.Runtime.InteropServices;

namespace WELROBEX
{
	/// <summary>
	/// COM interface exposing access to the Act database
	/// </summary>
	[Guid("A3C11548-EF47-4FED-904A-B448B92A692C")]
	public interface ISYSCOM_Act
	{
		bool ActLogon(string database, string user, string password, string options);

		void ActLogoff();

		void ActGetContacts();

		object ActGetNoteList(object contact);

		object ActGetHistoryList(object contact);

		object ActGetActivityList(object contact);

		object ActGetOpportunityList(object contact);

		object ActGetGroupList(object contact);

		object ActGetSecondaryList(object contact);

		/// <summary>
		/// Taking obj by ref lets an implementation replace the caller's cursor object and report
		/// success through the bool.
		/// </summary>
		bool ActMoveNext(ref object obj);

		object ActGetCurrent(object obj);

		bool ActGetNextContact(ref object obj);

		object ActGetContactByID(string contactid);

		string ActGetValue(object obj, string name);

		void ActGetFields(object obj, string exclude_fields);

		void ActGetFieldsForType(int type, string exclude_fields);

		void ActFieldsReset();

		/// <summary>
		/// The field setup and reset calls return nothing, so any field state they set must live in
		/// the implementing object.
		/// </summary>
		int ActGetNextField(ref string name, ref string display);

		string ActSetTimeStamp(object contact);

		string ActGetTimeStamp(object contact);

		string ActGetContactDisplay(string name);
	}
}
