/*
 * Keeps an index in a DataSet, with one DataTable per named field. Each table holds key column
 * "k", typed long or string, and source column "s", which holds any object. A "TypeTable" table
 * lists these names so Load can rebuild the name-to-table map. Add finds or creates the field's
 * table through FindOrCreate, which remembers the last table it returned. Get turns an operator
 * and value strings into a DataTable.Select filter and returns the distinct source objects
 * together with a cost. Save writes XML with its schema to a temp file and then moves it over the
 * target.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Text;

namespace QUANEVIK.ZALDETOR.MetaBase {
	public class Backend {
		public enum FieldType {
			String,
			Num
		};

		public class TypeTable {
			public readonly FieldType ft;
			public readonly string Name;
			public readonly DataTable dt;
			/// <summary>
			/// The field type comes from the first column named "k". A long key means Num and a
			/// string key means String; any other key type, or a missing key column, throws.
			/// </summary>
			public TypeTable(DataTable dt) {
				this.dt=dt;
				Name=dt.TableName;
				foreach(DataColumn dc in dt.Columns) {
					if (dc.ColumnName==FieldNames.Key) {
						if (dc.DataType==typeof(long)) ft=FieldType.Num;
						else if (dc.DataType==typeof(string)) ft=FieldType.String;
						else throw new Exception(string.Format("This datatable has unhandled column type [{0}]",
							dc.DataType));
						return;
					}
				}
				throw new Exception(string.Format("This datatable is NOT a typetable [{0}]", Name));
			}
			public TypeTable(FieldType ft, string Name) {
				this.ft=ft;
				this.Name=Name;
				dt=new DataTable(Name);
				// The key column comes before the source column, which matches the {Value, Store}
				// order used by both Add overloads.
				DataColumn dcK=new DataColumn(FieldNames.Key, ft==FieldType.Num?typeof(long):typeof(string));
				DataColumn dcStore=new DataColumn(FieldNames.Source, typeof(object));
				dt.Columns.AddRange(new DataColumn[] {dcK, dcStore});
			}

			public override string ToString() {
				StringBuilder sb=new StringBuilder();
				sb.Append("<TypeTable");
				sb.AppendFormat(" Name=\"{0}\"", Name);
				sb.AppendFormat(" ft=\"{0}\"", ft);
				sb.AppendFormat(" Keys=\"{0}\"", dt.Rows.Count);
				sb.Append(">\n");
				sb.Append("</TypeTable>");
				return sb.ToString();
			}
		}

		// Fields
		internal Hashtable htNameTypeTable=new Hashtable();
		public ICollection Fields {get {return htNameTypeTable.Keys;}}

		public DataSet ds=new DataSet();
		DataTable dtTypeTable_p=null;
		public DataTable dtTypeTable {
			get {
				// The table is looked up or created on first use, then cached until Load clears
				// the cache.
				if (dtTypeTable_p==null) {
					dtTypeTable_p=ds.Tables["TypeTable"];
					if (dtTypeTable_p==null) {
						dtTypeTable_p=new DataTable("TypeTable");
						dtTypeTable_p.Columns.Add(new DataColumn("TableName", typeof(string)));
						ds.Tables.Add(dtTypeTable_p);
					}
				}
				return dtTypeTable_p;
			}
		}
		public void Save(string FileName) {
			int tc=Environment.TickCount;
			// Writing goes to a temp file first. After a successful move the finally block's
			// Delete finds nothing to delete, which File.Delete allows.
			string FileNameOld=Path.GetTempFileName();
			Stream s=null;
			try {
				s=File.Open(FileNameOld, FileMode.Create);
				ds.WriteXml(s, XmlWriteMode.WriteSchema);
				s.Close(); s=null;
				File.Delete(FileName);
				File.Move(FileNameOld, FileName);
			} finally {
				if (s!=null) s.Close();
				File.Delete(FileNameOld);
			}
			tc=Environment.TickCount-tc;
			DebugMessages.WriteLine(string.Format("Backend Save took {0}ms", tc));
		}
		public void Load(string FileName) {
			int tc=Environment.TickCount;
			ds.Clear();
			ds.Tables.Clear();
			// Both cached tables belong to the DataSet being cleared, so they are reset before
			// reading.
			dtTypeTable_p=null;
			FindOrCreateLastTT_p=null;
			ds.ReadXml(FileName);
			htNameTypeTable.Clear();
			foreach(DataRow dr in dtTypeTable.Rows) {
				// The first column of each row holds a field table's name, which must match a
				// table that was read.
				string fullname=(string)dr[0];
				TypeTable tt=new TypeTable(ds.Tables[fullname]);
				htNameTypeTable[tt.Name]=tt;
			}
			tc=Environment.TickCount-tc;
			DebugMessages.WriteLine(string.Format("Backend Load took {0}ms", tc));
		}
		TypeTable FindOrCreateLastTT_p=null;
		protected TypeTable FindOrCreate(string Fullname, FieldType ft) {
			// Repeated Adds to the same field skip the hashtable lookup. ft matters only when the
			// table is created; an existing table keeps its key type.
			if (FindOrCreateLastTT_p==null || Fullname!=FindOrCreateLastTT_p.Name) {
				if (!htNameTypeTable.Contains(Fullname)) {
					TypeTable tt=new TypeTable(ft, Fullname);
					htNameTypeTable[Fullname]=tt;
					ds.Tables.Add(tt.dt);
					dtTypeTable.Rows.Add(new object[] {Fullname});
				}
				FindOrCreateLastTT_p=(TypeTable)htNameTypeTable[Fullname];
			}
			return FindOrCreateLastTT_p;
		}
		public void Add(string Fullname, long Value, object Store) {
			TypeTable tt=FindOrCreate(Fullname, FieldType.Num);
			tt.dt.Rows.Add(new object[] {Value, Store});
		}
		public void Add(string Fullname, string Value, object Store) {
			TypeTable tt=FindOrCreate(Fullname, FieldType.String);
			tt.dt.Rows.Add(new object[] {Value, Store});
		}
		public ICollection GetKeys(string Fullname) {
			if (!htNameTypeTable.Contains(Fullname)) return Stuff.Ks.listEmpty;
			TypeTable tt=(TypeTable)htNameTypeTable[Fullname];
			// Returns each distinct key once, through Transform.
			return Transform(tt.dt.Select(), FieldNames.Key);
		}
		public ICollection Get(string Fullname, string[] Vals, Engine.Op op, out int Cost) {
			Cost=0;
			if (!htNameTypeTable.Contains(Fullname)) return Stuff.Ks.listEmpty;
			ICollection ic=Stuff.Ks.listEmpty;
			TypeTable tt=(TypeTable)htNameTypeTable[Fullname];
			switch (tt.ft) {
				case FieldType.String:
					ic=Get2(tt, Vals, op, out Cost);
					break;
				case FieldType.Num:
					long[] t=new long[Vals.Length];
					// Each value must parse as a long, or long.Parse throws FormatException.
					for (int x=0; x<Vals.Length; x++) t[x]=long.Parse(Vals[x]);
					ic=Get2(tt, t, op, out Cost);
					break;
			}
			return ic;
		}
		private class FieldNames {
			public const string Key="k";
			public const string Source="s";
		}
		protected ICollection Get2(TypeTable tt, string[] Vals, Engine.Op op, out int Cost) {
			// String fields accept only eq with exactly one value, and the total cost is always 2.
			if (1!=Vals.Length) throw new Engine.EngineException("Selects on string types must have exactly 1 value");
			Cost=1;
			string sel;
			DataRow[] drs=null;
			switch (op) {
				case Engine.Op.eq:
					{
					string s=Vals[0];
					// Single quotes are doubled for the filter literal, so O'Neil becomes
					// k='O''Neil'.
					if (s.IndexOf('\'', 0)>-1) s=s.Replace("'", "''");
					sel=string.Format("{0}='{1}'", FieldNames.Key, s);
					}
					break;
				default:
					throw new Engine.EngineException(string.Format("The {0} operator is not allowed on string types.", op));
			}
			drs=tt.dt.Select(sel);
			Cost+=1;
			return Transform(drs, FieldNames.Source);
		}
		protected ICollection Get2(TypeTable tt, long[] Vals, Engine.Op op, out int Cost) {
			if (Vals.Length==0) throw new Engine.EngineException("Selects on numeric types must have at least 1 value");
			long v0=Vals[0];
			Cost=1;
			string sel;
			DataRow[] drs=null;
			switch (op) {
				case Engine.Op.eq:
					Cost+=1;
					sel=string.Format("{0}={1}", FieldNames.Key, v0);
					break;
				// b selects an inclusive range and reads a second value, so {5, 10} gives "k>=5
				// AND k<=10". eq costs 2, and every other accepted operator costs 3.
				case Engine.Op.b:
					{
					Cost+=2;
					long v1=Vals[1];
					sel=string.Format("{0}>={1} AND {0}<={2}", FieldNames.Key, v0, v1);
					}
					break;
				case Engine.Op.gt:
					Cost+=2;
					sel=string.Format("{0}>{1}", FieldNames.Key, v0);
					break;
				case Engine.Op.gte:
					Cost+=2;
					sel=string.Format("{0}>={1}", FieldNames.Key, v0);
					break;
				case Engine.Op.lt:
					Cost+=2;
					sel=string.Format("{0}<{1}", FieldNames.Key, v0);
					break;
				case Engine.Op.lte:
					Cost+=2;
					sel=string.Format("{0}<={1}", FieldNames.Key, v0);
					break;
				default:
					throw new Engine.EngineException(string.Format("The {0} operator is not allowed on numeric types.", op));
			}
			drs=tt.dt.Select(sel);
			return Transform(drs, FieldNames.Source);
		}
		/// <summary>
		/// Values are gathered as hashtable keys, so duplicates collapse to one entry and the row
		/// order is lost.
		/// </summary>
		private ICollection Transform(DataRow[] rows, string FieldName) {
			if (rows==null) return Stuff.Ks.listEmpty;
			int rowCount=rows.Length;
			Hashtable ht=new Hashtable(rowCount);
			for (int x=rowCount-1; x>=0; x--) {
				Stuff.HashTableAdd(ht, rows[x][FieldName], true);
			}
			return ht.Keys;
		}
	}
}
