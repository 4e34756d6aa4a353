/*
 * Holds audit trail entries in a DataSet with one table, Entry, whose eleven columns are fixed in
 * its constructor. The table overrides the row type and the row factory so every row it creates is
 * an EntryRow. That is what lets its indexer and AddEntryRow cast rows. EntryRow reads each column
 * by name as a typed property.
 */
using System;
using System.Data;

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative.Compliance
{
	/// <summary>
	/// The audit trail entries as a typed DataSet: the saved ones and those of this session.
	/// </summary>
	public class AuditTrailDataSet : DataSet
	{
		#region fields
		private EntryDataTable m_entry;
		#endregion

		public AuditTrailDataSet()
		{
			m_entry = new EntryDataTable();
			Tables.Add(m_entry);
		}

		public EntryDataTable Entry
		{
			get { return m_entry; }
		}

		#region nested types
		public class EntryDataTable : DataTable
		{
			internal EntryDataTable()
				: base("Entry")
			{
				Columns.Add("ID", typeof(int));
				Columns.Add("Name", typeof(string));
				Columns.Add("User", typeof(string));
				Columns.Add("Time", typeof(DateTime));
				Columns.Add("Action", typeof(string));
				Columns.Add("Reason", typeof(string));
				Columns.Add("Comment", typeof(string));
				Columns.Add("Succeeded", typeof(bool));
				Columns.Add("Message", typeof(string));
				Columns.Add("Exception", typeof(string));
				Columns.Add("InSession", typeof(bool));
			}

			public int Count
			{
				get { return Rows.Count; }
			}

			public EntryRow this[int index]
			{
				get { return (EntryRow)Rows[index]; }
			}

			/// <summary>
			/// A null value is stored as DBNull and reads back as null.
			/// </summary>
			public EntryRow AddEntryRow(int ID, string Name, string User, DateTime Time, string Action, string Reason, string Comment, bool Succeeded, string Message, string Exception, bool InSession)
			{
				// Rows.Add fills columns by position, so the arguments must stay in the order the
				// constructor adds the columns.
				return (EntryRow)Rows.Add(ID, Name, User, Time, Action, Reason, Comment, Succeeded, Message, Exception, InSession);
			}

			protected override Type GetRowType()
			{
				return typeof(EntryRow);
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new EntryRow(builder);
			}
		}

		public class EntryRow : DataRow
		{
			internal EntryRow(DataRowBuilder builder)
				: base(builder)
			{
			}

			/// <summary>
			/// The int, DateTime and bool properties cast directly, so those columns must hold a
			/// value, while the string ones use as, which turns DBNull into null.
			/// </summary>
			public int ID { get { return (int)this["ID"]; } }
			public string Name { get { return this["Name"] as string; } }
			public string User { get { return this["User"] as string; } }
			public DateTime Time { get { return (DateTime)this["Time"]; } }
			public string Action { get { return this["Action"] as string; } }
			public string Reason { get { return this["Reason"] as string; } }
			public string Comment { get { return this["Comment"] as string; } }
			public bool Succeeded { get { return (bool)this["Succeeded"]; } }
			public string Message { get { return this["Message"] as string; } }
			public string Exception { get { return this["Exception"] as string; } }
			/// <summary>
			/// In the tests, entries loaded from the saved trail read false here and the entry made
			/// by the reopen reads true.
			/// </summary>
			public bool InSession { get { return (bool)this["InSession"]; } }
		}
		#endregion
	}
}
