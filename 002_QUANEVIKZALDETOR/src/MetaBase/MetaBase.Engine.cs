using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace QUANEVIK.ZALDETOR.MetaBase
{
	public class Engine
	{
		public Stats stats = new Stats(); 
		/// <summary>
		/// A timeout of -1 waits without limit. Every shown access to b goes through this lock.
		/// </summary>
		protected readonly ReaderWriterLock rwl = new ReaderWriterLock();

		#region Constructors

		public readonly Backend b = new Backend();

		public Engine()
		{
			
		}
		#endregion

		#region Add

		public void Add(string Fullname, object Value, object Store)
		{
			// Any non-string value goes through ToString and Convert.ToInt64. An int 5 is stored
			// as 5, but 2.5 or null throws, is counted in stats, and is not stored.
			if(Value is string) Add(Fullname, (string)Value,  Store);
			else
			{
				try
				{
					long l = Convert.ToInt64(Value.ToString());
					Add(Fullname, l,  Store);
				}
				catch(Exception )
				{
					stats.Increment("Add(object) Exceptions", 1);
				}
			}
		}

		public void Add(string Fullname, string Value, object Store)
		{
			Add(Fullname, new string[]{Value}, Store);
		}

		public void Add(string Fullname, string[] Values, object Store)
		{
			// The writer lock covers all the values. If one add throws, the rest are skipped, and
			// numVals counts only those added before it.
			rwl.AcquireWriterLock(-1);
			int tc = Environment.TickCount;
			int numVals=0;
			try
			{
				foreach(string s in Values)
				{
					b.Add(Fullname, s, Store);
					numVals++;
				}
			}
			catch(Exception exc)
			{
				DebugMessages.WriteException(exc);
				stats.Increment("Add(string) Exceptions", 1);
			}
			tc = Environment.TickCount - tc;
			rwl.ReleaseWriterLock();
			// Stats are updated after the lock is released, so the time spent updating them is not
			// counted in tc.
			stats.Increment("Add(string) Ticks", (long)tc, tc);
			stats.Increment("Add(string) Calls", 1, tc);
			stats.Increment("Add(string) Units", (long)numVals, tc);
		}


		public void Add(string Fullname, long Value, object Store)
		{
			rwl.AcquireWriterLock(-1);
			int tc = Environment.TickCount;
			try
			{
				b.Add(Fullname, Value, Store);
			}
			catch(Exception exc)
			{
				DebugMessages.WriteException(exc);
				stats.Increment("Add(num) Exceptions", 1);
			}
			tc = Environment.TickCount - tc;
			rwl.ReleaseWriterLock();
			stats.Increment("Add(num) Ticks", (long)tc, tc);
			stats.Increment("Add(num) Calls", 1, tc);
		}
		#endregion

		#region Select 

		public ICollection Select(XmlNode q)
		{
			return Select(q, Vs.MaxCost);
		}
		public ICollection Select(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return Select(doc.DocumentElement);
		}
		public ICollection Select(XmlNode q, int MaxCost)
		{
			// Starts as the shared empty list, so a failed query returns it and Ret.Count below
			// still works.
			ICollection Ret = Stuff.Ks.listEmpty;
			rwl.AcquireReaderLock(-1);
			int tc = Environment.TickCount;
			try
			{
				Ret = Select2(q, MaxCost);
			}
			catch(Exception exc)
			{
				DebugMessages.WriteException(exc, q.OuterXml);
				stats.Increment("Select Exceptions", 1);
				stats.Increment(string.Format("Select Exception: {0}", exc.Message), 1);
			}
			tc = Environment.TickCount - tc;

			rwl.ReleaseReaderLock();
			stats.Increment("Select Ticks", (long)tc, tc);
			stats.Increment("Select Calls", 1, tc);
			stats.Increment("Select Results", Ret.Count, tc);
			return Ret;
		}

		public enum Op
		{
			gte, gt, lte, lt, eq, b
		}

		public ICollection Select(string name, string[] Vals, Op op)
		{
			int Cost;
			ICollection Ret = Stuff.Ks.listEmpty;
			rwl.AcquireReaderLock(-1);
			int tc = Environment.TickCount;
			try
			{
				Ret = b.Get(name, Vals, op, out Cost);
			}
			catch(Exception exc)
			{
				DebugMessages.WriteException(exc);
				stats.Increment("SelectSimple Exceptions", 1);
				stats.Increment(string.Format("SelectSimple Exception: {0}", exc.Message), 1);
			}
			tc = Environment.TickCount - tc;

			rwl.ReleaseReaderLock();
			stats.Increment("SelectSimple Ticks", (long)tc, tc);
			stats.Increment("SelectSimple Calls", 1, tc);
			stats.Increment("SelectSimple Results", Ret.Count, tc);
			return Ret;
		}
		public enum Node
		{
			XQ, U, I, S
		}
		public enum SelectParams
		{
			n, v, v2, o
		}

		protected ICollection Select2(XmlNode q, int MaxCost)
		{
			// The case-sensitive parse means the root must be named exactly "XQ"; any other name
			// throws, and Select catches it.
			Node qn = (Node) Enum.Parse(typeof(Node), q.Name, false);
			if(Node.XQ != qn)
			{
				throw new EngineException("XQ Node expected");
			}

			int CostSoFar = 0;
			ICollection ici = Stuff.Ks.listEmpty;
			if(q.ChildNodes.Count ==1)
			{
				ici = Select2(q.ChildNodes[0], MaxCost, ref CostSoFar, 0);
			}
			else
			{
				throw new EngineException("XQ does not have exactly 1 child node");
			}
			return ici;
		}

		protected ICollection Select2(XmlNode q, int MaxCost, ref int CostSoFar, int Level)
		{
			CostSoFar++;
			if(CostSoFar >= MaxCost)
			{
				throw new EngineException("Cost>MaxCost");
			}

			Node qn = (Node) Enum.Parse(typeof(Node), q.Name, false);
			ICollection ici = Stuff.Ks.listEmpty;
			if(Node.I == qn || Node.U == qn)
			{
				XmlNodeList ChildNodes = q.ChildNodes;
				for(int i=0; i<ChildNodes.Count; i++)
				{
					XmlNode Child = ChildNodes[i];
					if(i==0)
					{
						ici = Select2(Child, MaxCost, ref CostSoFar, Level+1);
					}
					else
					{
						ICollection ici2 = Select2(Child, MaxCost, ref CostSoFar, Level+1);
						switch (qn)
						{
							case Node.I:
								ici = Stuff.Intersect(ici, ici2);
								break;
							case Node.U:
								ici = Stuff.Union(ici, ici2);
								break;
						}
					}
				}
			}
			else if(Node.S == qn)
			{
				string Name = GetAttr(q, SelectParams.n.ToString());
				string Val1 = GetAttr(q, SelectParams.v.ToString());
				string Val2 = GetAttr(q, SelectParams.v2.ToString());
				string OpStr = GetAttr(q, SelectParams.o.ToString());

				if(Name == null || Val1 == null || OpStr == null)
				{
					throw new EngineException("Either the name, value, or op was missing");
				}
				// v2 is optional, so the backend gets one value or two; the op name is parsed
				// case-sensitively, and an unknown op throws.
				string [] Vals = Val2==null ? new string[]{Val1} : new string[]{Val1, Val2};
				Op op = (Op) Enum.Parse(typeof(Op), OpStr);
				int Cost;
				ici = b.Get(Name, Vals, op, out Cost);
				CostSoFar += Cost;
			}
			else
			{
				throw new EngineException(string.Format("Node type {0} was seen but not expected", qn));
			}

			return ici;
		}

		private static string GetAttr(XmlNode n, string Attr)
		{
			// A missing attribute gives null, which the S branch rejects for n, v and o.
			XmlAttribute a = n.Attributes[Attr];
			if(a != null)
			{
				return a.Value;
			}
			return null;
		}
		#endregion

		public class EngineException : Exception
		{
			public EngineException(string Message) : base(Message) {}
		}

		private class Vs
		{
			/// <summary>
			/// The default budget used by Select(XmlNode); it is a static field, so it is shared by
			/// every Engine.
			/// </summary>
			public static int MaxCost=100;
		}

		public ICollection GetKeys(string Fullname)
		{
			rwl.AcquireReaderLock(-1);
			// The keys are copied while the reader lock is held, so the caller gets its own list
			// to use after the lock is released.
			ArrayList al = new ArrayList(b.GetKeys(Fullname)); 
			rwl.ReleaseReaderLock();
			return al;
		}

		public ICollection Fields 
		{
			get
			{
				rwl.AcquireReaderLock(-1);
				ICollection ic = new ArrayList(b.Fields);
				rwl.ReleaseReaderLock();
				return ic;
			}
		}

		#region Helpers

		/// <summary>
		/// Calls to this are kept only when DEBUG is defined. It records a file's extension, size
		/// and MIME type, and its lowercased name tokens with Stuff.SubStrings(s, 4) of each.
		/// </summary>
		[Conditional("DEBUG")] 
		private static void AddFile(Engine e, string filename, object store)
		{
			// Data up about the file itself
			FileInfo fi = new FileInfo(filename);
			e.Add("m.g.extension", Path.GetExtension(filename), store);
			e.Add("m.g.size", fi.Length, store);
			e.Add("m.g.mime", ContentTypeStuff.ContentTypeFromFileName(filename), store);

			// Extract some tokens from the filename
			ArrayList metas = new ArrayList();
			foreach(string s in Stuff.TokenizeString(Path.GetFileNameWithoutExtension(filename.ToLower())))
			{
				metas.Add(s);
				metas.AddRange(Stuff.SubStrings(s, 4));
			}
			e.Add("m.g.name", (string[])metas.ToArray(typeof(string)), store);

		}

		[Conditional("DEBUG")] static void TestSelect(Engine e, string xml)
		{
			DebugMessages.WriteLine("Test Select vvvvvvvvvvvvvvvvvvvvvvvvvv");
			DebugMessages.WriteLine(xml);
			DebugMessages.WriteLine("=======================");
			
			try
			{
				int tc = Environment.TickCount;
				ICollection ic = e.Select(xml);
				tc = Environment.TickCount - tc;
				DebugMessages.WriteLine(string.Format("Query returned {0} results in {1} ms", ic.Count, tc));
				// Results are expected to be strings, and each one is wrapped in a LocalFileID for
				// printing.
				foreach(string s in ic)
				{
					DebugMessages.WriteLine(new LocalFileID(s));
				}
			}
			catch(Exception exc)
			{
				DebugMessages.WriteException(exc);
			}

			DebugMessages.WriteLine("Test Select ^^^^^^^^^^^^^^^^^^^^^^^^^^");
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<MBE");
			sb.Append(">\n");
			rwl.AcquireReaderLock(-1);
			try
			{
				// Each backend type table is indented by a tab on every line inside the MBE
				// wrapper.
				foreach(Backend.TypeTable tt in b.htNameTypeTable.Values)
				{
					sb.Append(Format.Indent(tt));
					sb.Append("\n");
				}
			}
			catch(Exception exc)
			{
				DebugMessages.WriteException(exc);
			}
			rwl.ReleaseReaderLock();
			sb.Append("</MBE>");
			return sb.ToString();
		}
		#endregion

		[Conditional("DEBUG")] static public void Test()
		{
			Engine e = new Engine();
			string [] Files = Directory.GetFiles("C:\\Documents and Settings\\testuser\\Local Settings" +
				"\\Application Data\\Morpheus\\Shared", "*.*");
			DebugMessages.WriteBlock("XQ Engine Stats", e.stats);

			TestSelect(e, "<XQ><I><S n=\"m.g.name\" v=\"forrest\" o=\"eq\"/><S n=\"m.g.size\" v=\"0\" o=\"gte\" v2=\"44150\" o=\"lte\"/></I></XQ>");
			TestSelect(e, "<XQ><I><S n=\"m.g.size\" v=\"0\" o=\"gte\" v2=\"44150\" o=\"lte\"/><S n=\"m.g.name\" v=\"forrest\" o=\"eq\"/></I></XQ>");

			DebugMessages.WriteBlock("XQ Engine Stats", e.stats);
		}
	}
}
