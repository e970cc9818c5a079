/*
 * Defines an in-memory vendor list as a DataSet holding one table named Vendor, whose five columns
 * (two strings, three booleans) all map to XML attributes. The constructor runs InitClass, which
 * sets the set's name, namespace, culture and comparison rules, then creates and registers the
 * table; the table's own InitClass builds the columns. Because the table overrides row creation,
 * the rows it makes are VendorRow objects, whose typed properties read cells through the column
 * objects the table exposes. String properties throw on DBNull, bool properties yield false, and
 * the Is...Null methods tell missing values apart.
 */
using System;
using System.Data;

namespace QUANEVIK.Servent
{
	///<summary>Typed DataSet over VendorDatabase.xml: one Vendor row per known client (name, vendor code, flags).</summary>
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThrough()]
	public class VendorDatabase : DataSet {
		/// <summary>
		/// Set once in InitClass and also added to Tables, so the Vendor property and
		/// Tables["Vendor"] are the same table object.
		/// </summary>
		private VendorDataTable tableVendor;

		public VendorDatabase() {
			InitClass();
		}

		public VendorDataTable Vendor {
			get {
				return tableVendor;
			}
		}

		private void InitClass() {
			DataSetName = "VendorDatabase";
			Prefix = "";
			// No namespace, so VendorDatabase.xml is plain XML: <VendorDatabase><Vendor .../></VendorDatabase>.
			Namespace = "";
			// A fixed culture keeps string comparison and sorting in this set the same whatever
			// the machine's regional settings are.
			Locale = new System.Globalization.CultureInfo("en-US");
			// The Vendor table added below takes this setting, so filters and sorts on Name or
			// VendorCode ignore case.
			CaseSensitive = false;
			EnforceConstraints = true;
			tableVendor = new VendorDataTable();
			Tables.Add(tableVendor);
		}

		///<summary>Represents the strongly named DataTable class.</summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public class VendorDataTable : DataTable {
			private DataColumn columnName;
			private DataColumn columnVendorCode;
			private DataColumn columnBanned;
			private DataColumn columnDropQueryHits;
			private DataColumn columnOldStyleUrls;

			/// <summary>
			/// The table name is also the XML element name of each row.
			/// </summary>
			internal VendorDataTable() :
					base("Vendor") {
				InitClass();
			}

			internal DataColumn NameColumn {
				get {
					return columnName;
				}
			}

			internal DataColumn VendorCodeColumn {
				get {
					return columnVendorCode;
				}
			}

			internal DataColumn BannedColumn {
				get {
					return columnBanned;
				}
			}

			internal DataColumn DropQueryHitsColumn {
				get {
					return columnDropQueryHits;
				}
			}

			internal DataColumn OldStyleUrlsColumn {
				get {
					return columnOldStyleUrls;
				}
			}

			private void InitClass() {
				// Every column is an XML attribute with no namespace: <Vendor Name="..." VendorCode="...." />.
				columnName = new DataColumn("Name", typeof(string), null, System.Data.MappingType.Attribute);
				Columns.Add(columnName);
				columnVendorCode = new DataColumn("VendorCode", typeof(string), null, System.Data.MappingType.Attribute);
				Columns.Add(columnVendorCode);
				// A Vendor element without this attribute leaves the cell DBNull, which the Banned
				// getter reads as false.
				columnBanned = new DataColumn("Banned", typeof(bool), null, System.Data.MappingType.Attribute);
				Columns.Add(columnBanned);
				columnDropQueryHits = new DataColumn("DropQueryHits", typeof(bool), null, System.Data.MappingType.Attribute);
				Columns.Add(columnDropQueryHits);
				columnOldStyleUrls = new DataColumn("OldStyleUrls", typeof(bool), null, System.Data.MappingType.Attribute);
				Columns.Add(columnOldStyleUrls);
				columnName.Namespace = "";
				columnVendorCode.Namespace = "";
				columnBanned.Namespace = "";
				columnDropQueryHits.Namespace = "";
				columnOldStyleUrls.Namespace = "";
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
				// Makes the table create typed rows, which the casts in the typed accessors rely on.
				return new VendorRow(builder);
			}

			/// <summary>
			/// Must name the same type that NewRowFromBuilder creates.
			/// </summary>
			protected override System.Type GetRowType() {
				return typeof(VendorRow);
			}
		}

		///<summary>Represents strongly named DataRow class.</summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public class VendorRow : System.Data.DataRow {
			private VendorDataTable tableVendor;

			internal VendorRow(DataRowBuilder rb) : base(rb) {
				// The cast holds for rows made by VendorDataTable.NewRowFromBuilder; caching the
				// table spares a cast on every property read.
				tableVendor = ((VendorDataTable)(Table));
			}

			public string Name {
				get {
					// A DBNull string column throws StrongTypingException; check IsNameNull first.
					try { return (string)this[this.tableVendor.NameColumn]; }
					catch (InvalidCastException e) { throw new StrongTypingException("Cannot get value because it is DBNull.", e); }
				}
			}

			/// <summary>
			/// Same DBNull rule as Name; test IsVendorCodeNull first.
			/// </summary>
			public string VendorCode {
				get {
					try { return (string)this[this.tableVendor.VendorCodeColumn]; }
					catch (InvalidCastException e) { throw new StrongTypingException("Cannot get value because it is DBNull.", e); }
				}
			}

			public bool Banned {
				get {
					// A DBNull bool reads as false instead of throwing.
					try { return (bool)this[this.tableVendor.BannedColumn]; }
					catch (InvalidCastException) { return false; }
				}
			}

			public bool DropQueryHits {
				get {
					try { return (bool)this[this.tableVendor.DropQueryHitsColumn]; }
					catch (InvalidCastException) { return false; }
				}
			}

			public bool OldStyleUrls {
				get {
					try { return (bool)this[this.tableVendor.OldStyleUrlsColumn]; }
					catch (InvalidCastException) { return false; }
				}
			}

			public bool IsNameNull() {
				return this.IsNull(this.tableVendor.NameColumn);
			}

			public bool IsVendorCodeNull() {
				return this.IsNull(this.tableVendor.VendorCodeColumn);
			}

			/// <summary>
			/// Banned reads both DBNull and false as false, so this tells an absent flag from an
			/// explicit one.
			/// </summary>
			public bool IsBannedNull() {
				return this.IsNull(this.tableVendor.BannedColumn);
			}

			public bool IsDropQueryHitsNull() {
				return this.IsNull(this.tableVendor.DropQueryHitsColumn);
			}

			public bool IsOldStyleUrlsNull() {
				return this.IsNull(this.tableVendor.OldStyleUrlsColumn);
			}
		}
	}
}
