/*
 * Keeps a single table of items, each with a name, three boolean flags and a long, as a DataSet so
 * it can go through the standard DataSet tools such as XML reading and writing. The constructor
 * builds the table and adds it once. The table's row-factory overrides make each row it creates a
 * UdshItemRow, whose properties read and write the columns by name.
 */
using System;
using System.Data;

namespace QUANEVIK.ZALDETOR.Forms
{
	/// <summary>
	/// Typed DataSet in which UpDownShowHide items are saved: table UdshItem with the columns Name,
	/// Checked, CheckedMandatory, First and FN0, each of which may be null.
	/// </summary>
	public class UpDownShowHideDatabase : DataSet
	{
		private readonly UdshItemDataTable tableUdshItem;

		public UpDownShowHideDatabase()
		{
			// DataSetName and Namespace name the root element of the XML this DataSet writes and
			// expects to read.
			DataSetName = "UpDownShowHideDatabase";
			Namespace = "http://tempuri.org/UpDownShowHideDatabase.xsd";
			tableUdshItem = new UdshItemDataTable();
			Tables.Add(tableUdshItem);
		}

		public UdshItemDataTable UdshItem
		{
			get { return tableUdshItem; }
		}

		public class UdshItemDataTable : DataTable
		{
			internal UdshItemDataTable() : base("UdshItem")
			{
				Columns.Add("Name", typeof(string));
				Columns.Add("Checked", typeof(bool));
				Columns.Add("CheckedMandatory", typeof(bool));
				Columns.Add("First", typeof(bool));
				Columns.Add("FN0", typeof(long));
			}

			public UdshItemRow NewUdshItemRow()
			{
				// NewRow builds the row through NewRowFromBuilder below, so this cast holds.
				return (UdshItemRow)NewRow();
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new UdshItemRow(builder);
			}

			/// <summary>
			/// DataTable uses this type wherever it creates arrays of its rows.
			/// </summary>
			protected override Type GetRowType()
			{
				return typeof(UdshItemRow);
			}
		}

		/// <summary>
		/// Reading a column that is null throws; test it with its IsXNull first.
		/// </summary>
		public class UdshItemRow : DataRow
		{
			internal UdshItemRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string Name
			{
				get { return (string)this["Name"]; }
				set { this["Name"] = value; }
			}

			public bool Checked
			{
				get { return (bool)this["Checked"]; }
				set { this["Checked"] = value; }
			}

			public bool CheckedMandatory
			{
				get { return (bool)this["CheckedMandatory"]; }
				set { this["CheckedMandatory"] = value; }
			}

			public bool First
			{
				get { return (bool)this["First"]; }
				set { this["First"] = value; }
			}

			public long FN0
			{
				get { return (long)this["FN0"]; }
				set { this["FN0"] = value; }
			}

			public bool IsNameNull() { return IsNull("Name"); }
			public bool IsCheckedNull() { return IsNull("Checked"); }
			public bool IsCheckedMandatoryNull() { return IsNull("CheckedMandatory"); }
			public bool IsFirstNull() { return IsNull("First"); }
			public bool IsFN0Null() { return IsNull("FN0"); }
		}
	}
}
