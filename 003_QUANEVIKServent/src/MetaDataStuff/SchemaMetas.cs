/*
 * A typed DataSet with one table, SchemaMeta, whose seven columns are read from and written to XML
 * as attributes; SchemaInfo.SchemaMetaList fills it with ReadXml and turns each row into a
 * SchemaMeta. The DataSet, the table and each row cache references to their table or columns, and
 * InitVars must rebind those caches whenever the table or its columns are replaced. This happens
 * after deserialization, cloning or removal of a table. Rows come out as SchemaMetaRow because the
 * table overrides NewRowFromBuilder, and every typed cast in the file depends on that. Typed row
 * events are raised after the base DataTable events, carrying the same row and action.
 */
using System;
using System.Data;
using System.Xml;
using System.Runtime.Serialization;
using System.Collections;

namespace QUANEVIK.Servent.MetaDataStuff
{
	///<summary>Holds data about the xml schemas used in metadata.</summary>
	[Serializable()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThrough()]
	[System.ComponentModel.ToolboxItem(true)]
	public class SchemaMetas : DataSet {
		/// <summary>
		/// Cached reference to the table named SchemaMeta; it can be null after deserialization if
		/// the schema had no such table.
		/// </summary>
		private SchemaMetaDataTable tableSchemaMeta;
		
		/// <summary>
		/// InitClass builds the table before the handler is attached, so adding it here does not
		/// invoke SchemaChanged.
		/// </summary>
		public SchemaMetas() {
			InitClass();
			System.ComponentModel.CollectionChangeEventHandler schemaChangedHandler1 = new System.ComponentModel.CollectionChangeEventHandler(SchemaChanged);
			Tables.CollectionChanged += schemaChangedHandler1;
			Relations.CollectionChanged += schemaChangedHandler1;
		}
		
		/// <summary>
		/// Deserialization path: if a schema string was stored, the typed table is rebuilt from it
		/// and the DataSet settings are copied. Otherwise the default structure from InitClass is
		/// used. GetSerializationData then loads the stored data into whichever structure was
		/// built.
		/// </summary>
		protected SchemaMetas(SerializationInfo info, StreamingContext context) {
			string strSchema = ((string)(info.GetValue("XmlSchema", typeof(string))));
			if ((strSchema != null)) {
				DataSet ds = new DataSet();
				ds.ReadXmlSchema(new XmlTextReader(new System.IO.StringReader(strSchema)));
				// If the stored schema has no SchemaMeta table, no typed table is added and
				// InitVars leaves tableSchemaMeta null.
				if ((ds.Tables["SchemaMeta"] != null)) {
					Tables.Add(new SchemaMetaDataTable(ds.Tables["SchemaMeta"]));
				}
				DataSetName = ds.DataSetName;
				Prefix = ds.Prefix;
				Namespace = ds.Namespace;
				Locale = ds.Locale;
				CaseSensitive = ds.CaseSensitive;
				EnforceConstraints = ds.EnforceConstraints;
				// The typed table built above has no columns yet; Merge with
				// MissingSchemaAction.Add brings in its columns and any other tables from ds, so
				// InitVars must run after it.
				Merge(ds, false, System.Data.MissingSchemaAction.Add);
				InitVars();
			} else {
				InitClass();
			}
			GetSerializationData(info, context);
			System.ComponentModel.CollectionChangeEventHandler schemaChangedHandler = new System.ComponentModel.CollectionChangeEventHandler(SchemaChanged);
			Tables.CollectionChanged += schemaChangedHandler;
			Relations.CollectionChanged += schemaChangedHandler;
		}
		
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public SchemaMetaDataTable SchemaMeta {
			get {
				return tableSchemaMeta;
			}
		}
		
		/// <summary>
		/// base.Clone copies the structure into a new instance; InitVars then points the clone's
		/// cached field at the clone's own SchemaMeta table.
		/// </summary>
		public override DataSet Clone() {
			SchemaMetas cln = ((SchemaMetas)(base.Clone()));
			cln.InitVars();
			return cln;
		}
		
		/// <summary>
		/// Returning false keeps the Tables and Relations collections out of serialization; the
		/// structure is rebuilt from the schema instead.
		/// </summary>
		protected override bool ShouldSerializeTables() {
			return false;
		}
		
		protected override bool ShouldSerializeRelations() {
			return false;
		}
		
		/// <summary>
		/// Reset clears this DataSet first, then the XML is read into a plain DataSet. The typed
		/// table wrapper gets its columns and rows through Merge, just as in the deserialization
		/// constructor.
		/// </summary>
		protected override void ReadXmlSerializable(XmlReader reader) {
			Reset();
			DataSet ds = new DataSet();
			ds.ReadXml(reader);
			if ((ds.Tables["SchemaMeta"] != null)) {
				Tables.Add(new SchemaMetaDataTable(ds.Tables["SchemaMeta"]));
			}
			DataSetName = ds.DataSetName;
			Prefix = ds.Prefix;
			Namespace = ds.Namespace;
			Locale = ds.Locale;
			CaseSensitive = ds.CaseSensitive;
			EnforceConstraints = ds.EnforceConstraints;
			Merge(ds, false, System.Data.MissingSchemaAction.Add);
			InitVars();
		}
		
		/// <summary>
		/// The schema is written to memory and the stream is rewound to position 0 so that
		/// XmlSchema.Read starts at the beginning of what was written.
		/// </summary>
		protected override System.Xml.Schema.XmlSchema GetSchemaSerializable() {
			System.IO.MemoryStream stream = new System.IO.MemoryStream();
			WriteXmlSchema(new XmlTextWriter(stream, null));
			stream.Position = 0;
			return System.Xml.Schema.XmlSchema.Read(new XmlTextReader(stream), null);
		}

		/// <summary>
		/// The table is looked up by name, so a missing table leaves the field null and the column
		/// rebinding is skipped.
		/// </summary>
		internal void InitVars() {
			tableSchemaMeta = ((SchemaMetaDataTable)(Tables["SchemaMeta"]));
			if ((tableSchemaMeta != null)) {
				tableSchemaMeta.InitVars();
			}
		}
		
		/// <summary>
		/// Sets up the default structure: a fixed en-US locale, case-insensitive comparison,
		/// enforced constraints and a fresh typed table. No key or unique constraint is defined, so
		/// rows with duplicate Name values are accepted.
		/// </summary>
		private void InitClass() {
			DataSetName = "SchemaMetas";
			Prefix = "";
			Namespace = "http://tempuri.org/SchemaMetas.xsd";
			Locale = new System.Globalization.CultureInfo("en-US");
			CaseSensitive = false;
			EnforceConstraints = true;
			tableSchemaMeta = new SchemaMetaDataTable();
			Tables.Add(tableSchemaMeta);
		}
		
		private bool ShouldSerializeSchemaMeta() {
			return false;
		}

		/// <summary>
		/// Only removals rebind the caches; code that adds tables calls InitVars itself, as the
		/// constructors and ReadXmlSerializable do.
		/// </summary>
		private void SchemaChanged(object sender, System.ComponentModel.CollectionChangeEventArgs e) {
			if ((e.Action == System.ComponentModel.CollectionChangeAction.Remove)) {
				InitVars();
			}
		}

		///<summary>Represents the method that will handle the <see cref="SchemaMetaDataTable.SchemaMetaRowChanging">SchemaMetaRowChanging</see> event.</summary>
		public delegate void SchemaMetaRowChangeEventHandler(object sender, SchemaMetaRowChangeEvent e);

		///<summary>Represents the strongly named DataTable class.</summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public class SchemaMetaDataTable : DataTable, System.Collections.IEnumerable {
			/// <summary>
			/// Column references are set directly by InitClass for a freshly built table. For a
			/// table built from another DataTable, InitVars looks them up by name, and until then
			/// they are null.
			/// </summary>
			private DataColumn columnName;
			private DataColumn columnSearchCategories;
			private DataColumn columnUserEditable;
			private DataColumn columnMimeExpression;
			private DataColumn columnExtensions;
			private DataColumn columnIndex;
			private DataColumn columnTransmit;
			
			internal SchemaMetaDataTable() : 
					base("SchemaMeta") {
				InitClass();
			}
			
			/// <summary>
			/// Copies only table-level settings, and adds no columns. CaseSensitive, Locale and
			/// Namespace are copied only when they differ from the source's DataSet, so otherwise
			/// the values of the containing DataSet apply. Locale is compared by culture name
			/// through ToString.
			/// </summary>
			internal SchemaMetaDataTable(DataTable table) : 
					base(table.TableName) {
				if ((table.CaseSensitive != table.DataSet.CaseSensitive)) {
					CaseSensitive = table.CaseSensitive;
				}
				if ((table.Locale.ToString() != table.DataSet.Locale.ToString())) {
					Locale = table.Locale;
				}
				if ((table.Namespace != table.DataSet.Namespace)) {
					Namespace = table.Namespace;
				}
				Prefix = table.Prefix;
				MinimumCapacity = table.MinimumCapacity;
				DisplayExpression = table.DisplayExpression;
			}
			
			[System.ComponentModel.Browsable(false)]
			public int Count {
				get {
					return Rows.Count;
				}
			}
			
			internal DataColumn NameColumn {
				get {
					return columnName;
				}
			}
			
			internal DataColumn SearchCategoriesColumn {
				get {
					return columnSearchCategories;
				}
			}
			
			internal DataColumn UserEditableColumn {
				get {
					return columnUserEditable;
				}
			}
			
			internal DataColumn MimeExpressionColumn {
				get {
					return columnMimeExpression;
				}
			}
			
			internal DataColumn ExtensionsColumn {
				get {
					return columnExtensions;
				}
			}
			
			internal DataColumn IndexColumn {
				get {
					return columnIndex;
				}
			}
			
			internal DataColumn TransmitColumn {
				get {
					return columnTransmit;
				}
			}
			
			/// <summary>
			/// The cast holds for rows created by this table, since NewRowFromBuilder makes every
			/// one a SchemaMetaRow.
			/// </summary>
			public SchemaMetaRow this[int index] {
				get {
					return ((SchemaMetaRow)(Rows[index]));
				}
			}

			/// <summary>
			/// The four typed events are raised from the OnRow overrides below, each only after the
			/// matching base handler has run.
			/// </summary>
			public event SchemaMetaRowChangeEventHandler SchemaMetaRowChanged;
			
			public event SchemaMetaRowChangeEventHandler SchemaMetaRowChanging;
			
			public event SchemaMetaRowChangeEventHandler SchemaMetaRowDeleted;
			
			public event SchemaMetaRowChangeEventHandler SchemaMetaRowDeleting;

			///<summary>Adds a <see cref="SchemaMetaRow">SchemaMetaRow</see> to the <see cref="SchemaMetaDataTable">SchemaMetaDataTable</see>.</summary>
			public void AddSchemaMetaRow(SchemaMetaRow row) {
				Rows.Add(row);
			}

			///<summary>Adds a <see cref="SchemaMetaRow">SchemaMetaRow</see> to the <see cref="SchemaMetaDataTable">SchemaMetaDataTable</see>, with the specified values.</summary>
			public SchemaMetaRow AddSchemaMetaRow(string Name, string SearchCategories, bool UserEditable, string MimeExpression, string Extensions, bool Index, bool Transmit) {
				SchemaMetaRow rowSchemaMetaRow = ((SchemaMetaRow)(NewRow()));
				// ItemArray is positional, so this order must match the column order in InitClass:
				// Name, SearchCategories, UserEditable, MimeExpression, Extensions, Index,
				// Transmit. Reordering columns there silently puts values in the wrong fields.
				rowSchemaMetaRow.ItemArray = new object[] {
						Name,
						SearchCategories,
						UserEditable,
						MimeExpression,
						Extensions,
						Index,
						Transmit};
				Rows.Add(rowSchemaMetaRow);
				return rowSchemaMetaRow;
			}

			///<summary>Returns an enumerator for the contents of the table.</summary>
			public System.Collections.IEnumerator GetEnumerator() {
				return Rows.GetEnumerator();
			}
			
			public override DataTable Clone() {
				SchemaMetaDataTable cln = ((SchemaMetaDataTable)(base.Clone()));
				cln.InitVars();
				return cln;
			}
			
			/// <summary>
			/// Lets DataTable operations that create a new instance, such as Clone, produce this
			/// typed class instead of a plain DataTable.
			/// </summary>
			protected override DataTable CreateInstance() {
				return new SchemaMetaDataTable();
			}
			
			/// <summary>
			/// Columns[name] yields null for a missing column, so the matching property getter on a
			/// row would then fail.
			/// </summary>
			internal void InitVars() {
				columnName = Columns["Name"];
				columnSearchCategories = Columns["SearchCategories"];
				columnUserEditable = Columns["UserEditable"];
				columnMimeExpression = Columns["MimeExpression"];
				columnExtensions = Columns["Extensions"];
				columnIndex = Columns["Index"];
				columnTransmit = Columns["Transmit"];
			}
			
			/// <summary>
			/// MappingType.Attribute makes each field an XML attribute of a SchemaMeta element
			/// rather than a child element. The three bool columns parse attribute text as booleans
			/// during ReadXml.
			/// </summary>
			private void InitClass() {
				columnName = new DataColumn("Name", typeof(string), null, System.Data.MappingType.Attribute);
				Columns.Add(columnName);
				columnSearchCategories = new DataColumn("SearchCategories", typeof(string), null, System.Data.MappingType.Attribute);
				Columns.Add(columnSearchCategories);
				columnUserEditable = new DataColumn("UserEditable", typeof(bool), null, System.Data.MappingType.Attribute);
				Columns.Add(columnUserEditable);
				columnMimeExpression = new DataColumn("MimeExpression", typeof(string), null, System.Data.MappingType.Attribute);
				Columns.Add(columnMimeExpression);
				columnExtensions = new DataColumn("Extensions", typeof(string), null, System.Data.MappingType.Attribute);
				Columns.Add(columnExtensions);
				columnIndex = new DataColumn("Index", typeof(bool), null, System.Data.MappingType.Attribute);
				Columns.Add(columnIndex);
				columnTransmit = new DataColumn("Transmit", typeof(bool), null, System.Data.MappingType.Attribute);
				Columns.Add(columnTransmit);
				// The empty namespace keeps the attributes unqualified, even though the DataSet
				// itself has a namespace.
				columnName.Namespace = "";
				columnSearchCategories.Namespace = "";
				columnUserEditable.Namespace = "";
				columnMimeExpression.Namespace = "";
				columnExtensions.Namespace = "";
				columnIndex.Namespace = "";
				columnTransmit.Namespace = "";
			}
			
			///<summary>Creates a new <see cref="SchemaMetaRow">SchemaMetaRow</see> row.</summary>
			public SchemaMetaRow NewSchemaMetaRow() {
				return ((SchemaMetaRow)(NewRow()));
			}

			/// <summary>
			/// Every row made through NewRow or NewSchemaMetaRow is built here, which is what makes
			/// the SchemaMetaRow casts elsewhere valid.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
				return new SchemaMetaRow(builder);
			}
			
			protected override System.Type GetRowType() {
				return typeof(SchemaMetaRow);
			}
			
			/// <summary>
			/// The base handler runs first, so the typed event sees the row after the DataTable has
			/// processed the change.
			/// </summary>
			protected override void OnRowChanged(DataRowChangeEventArgs e) {
				base.OnRowChanged(e);
				if ((SchemaMetaRowChanged != null)) {
					SchemaMetaRowChanged(this, new SchemaMetaRowChangeEvent(((SchemaMetaRow)(e.Row)), e.Action));
				}
			}
			
			protected override void OnRowChanging(DataRowChangeEventArgs e) {
				base.OnRowChanging(e);
				if ((SchemaMetaRowChanging != null)) {
					SchemaMetaRowChanging(this, new SchemaMetaRowChangeEvent(((SchemaMetaRow)(e.Row)), e.Action));
				}
			}
			
			protected override void OnRowDeleted(DataRowChangeEventArgs e) {
				base.OnRowDeleted(e);
				if ((SchemaMetaRowDeleted != null)) {
					SchemaMetaRowDeleted(this, new SchemaMetaRowChangeEvent(((SchemaMetaRow)(e.Row)), e.Action));
				}
			}
			
			protected override void OnRowDeleting(DataRowChangeEventArgs e) {
				base.OnRowDeleting(e);
				if ((SchemaMetaRowDeleting != null)) {
					SchemaMetaRowDeleting(this, new SchemaMetaRowChangeEvent(((SchemaMetaRow)(e.Row)), e.Action));
				}
			}

			///<summary>Removes a <see cref="SchemaMetaRow">SchemaMetaRow</see> from the <see cref="SchemaMetaDataTable">SchemaMetaDataTable</see>.</summary>
			public void RemoveSchemaMetaRow(SchemaMetaRow row) {
				Rows.Remove(row);
			}
		}
		
		///<summary>Represents strongly named DataRow class.</summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public class SchemaMetaRow : System.Data.DataRow {
			private SchemaMetaDataTable tableSchemaMeta;
			
			internal SchemaMetaRow(DataRowBuilder rb) : base(rb) {
				// The row keeps its owning typed table so that each property can reach the cached
				// column objects.
				tableSchemaMeta = ((SchemaMetaDataTable)(Table));
			}

			public string Name {
				get { 
                    // A DBNull value fails the string cast and is rethrown as
                    // StrongTypingException. Callers check IsNameNull first, as the SchemaMeta
                    // constructor in SchemaInfo does.
                    try { return (string)this[this.tableSchemaMeta.NameColumn]; }
                    catch (InvalidCastException e) { throw new StrongTypingException("Cannot get value because it is DBNull.", e); }
                }
				set { this[this.tableSchemaMeta.NameColumn] = value; }
			}
			
			public string SearchCategories {
                get { 
                    try { return (string)this[this.tableSchemaMeta.SearchCategoriesColumn]; }
                    catch (InvalidCastException e) { throw new StrongTypingException("Cannot get value because it is DBNull.", e); }
                }
				set { this[this.tableSchemaMeta.SearchCategoriesColumn] = value; }
			}
			
			public bool UserEditable {
                get { 
                    // Unlike the string getters, the bool getters return false for DBNull instead
                    // of throwing, so a missing value and an explicit false look the same; only
                    // IsUserEditableNull tells them apart.
                    try { return (bool)this[this.tableSchemaMeta.UserEditableColumn]; }
                    catch (InvalidCastException) { return false; }
                }
                set { this[this.tableSchemaMeta.UserEditableColumn] = value; }
			}
			
			public string MimeExpression {
                get { 
                    try { return (string)this[this.tableSchemaMeta.MimeExpressionColumn]; }
                    catch (InvalidCastException e) { throw new StrongTypingException("Cannot get value because it is DBNull.", e); }
                }
				set { this[this.tableSchemaMeta.MimeExpressionColumn] = value; }
			}
			
			public string Extensions {
                get { 
                    try { return (string)this[this.tableSchemaMeta.ExtensionsColumn]; }
                    catch (InvalidCastException e) { throw new StrongTypingException("Cannot get value because it is DBNull.", e); }
                }
				set { this[this.tableSchemaMeta.ExtensionsColumn] = value; }
			}
			
			public bool Index {
                get { 
                    // Same rule as UserEditable: DBNull reads as false.
                    try { return (bool)this[this.tableSchemaMeta.IndexColumn]; }
                    catch (InvalidCastException){ return false; }
                }
				set { this[this.tableSchemaMeta.IndexColumn] = value; }
			}
			
			public bool Transmit {
                get { 
                    // Same rule as UserEditable: DBNull reads as false.
                    try { return (bool)this[this.tableSchemaMeta.TransmitColumn]; }
                    catch (InvalidCastException) { return false; }
                }
				set { this[this.tableSchemaMeta.TransmitColumn] = value; }
			}
			
			/// <summary>
			/// The IsXNull methods test for DBNull; the SetXNull methods store DBNull, after which
			/// the string getters throw and the bool getters return false.
			/// </summary>
			public bool IsNameNull() {
				return this.IsNull(this.tableSchemaMeta.NameColumn);
			}
			
			public void SetNameNull() {
				this[this.tableSchemaMeta.NameColumn] = System.Convert.DBNull;
			}
			
			public bool IsSearchCategoriesNull() {
				return this.IsNull(this.tableSchemaMeta.SearchCategoriesColumn);
			}
			
			public void SetSearchCategoriesNull() {
				this[this.tableSchemaMeta.SearchCategoriesColumn] = System.Convert.DBNull;
			}
			
			public bool IsUserEditableNull() {
				return this.IsNull(this.tableSchemaMeta.UserEditableColumn);
			}
			
			public void SetUserEditableNull() {
				this[this.tableSchemaMeta.UserEditableColumn] = System.Convert.DBNull;
			}
			
			public bool IsMimeExpressionNull() {
				return this.IsNull(this.tableSchemaMeta.MimeExpressionColumn);
			}
			
			public void SetMimeExpressionNull() {
				this[this.tableSchemaMeta.MimeExpressionColumn] = System.Convert.DBNull;
			}
			
			public bool IsExtensionsNull() {
				return this.IsNull(this.tableSchemaMeta.ExtensionsColumn);
			}
			
			public void SetExtensionsNull() {
				this[this.tableSchemaMeta.ExtensionsColumn] = System.Convert.DBNull;
			}
			
			public bool IsIndexNull() {
				return this.IsNull(this.tableSchemaMeta.IndexColumn);
			}
			
			public void SetIndexNull() {
				this[this.tableSchemaMeta.IndexColumn] = System.Convert.DBNull;
			}
			
			public bool IsTransmitNull() {
				return this.IsNull(this.tableSchemaMeta.TransmitColumn);
			}
			
			public void SetTransmitNull() {
				this[this.tableSchemaMeta.TransmitColumn] = System.Convert.DBNull;
			}
		}
		
		///<summary>Row event argument class.</summary>
		[System.Diagnostics.DebuggerStepThrough()]
		public class SchemaMetaRowChangeEvent : EventArgs {
			private SchemaMetaRow eventRow;
			private DataRowAction eventAction;
			
			/// <summary>
			/// Carries the typed row and the DataRowAction from the underlying DataTable event
			/// unchanged.
			/// </summary>
			public SchemaMetaRowChangeEvent(SchemaMetaRow row, DataRowAction action) {
				this.eventRow = row;
				this.eventAction = action;
			}
			
			public SchemaMetaRow Row {
				get {
					return this.eventRow;
				}
			}
			
			public DataRowAction Action {
				get {
					return this.eventAction;
				}
			}
		}
	}
}
