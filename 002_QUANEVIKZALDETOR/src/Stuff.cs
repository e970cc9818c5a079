/*
 * Provides a grab-bag of static helpers used across the program: text and line-ending conversion,
 * regex-driven parsing, string and collection utilities, stream and file reading, HTTP fetches,
 * process launching, and registry writes for file types, shell verbs, URL protocols and the
 * machine-wide startup Run key. Most helpers are independent, but several build on each other:
 * RegexMatches underlies the parsing and tokenizing helpers, HashTableAdd gives first-one-wins
 * semantics to the merge, unique and hashtable builders, and Stream2Buf and StringFromStream back
 * the file, URL and mail helpers. Shared state is limited to the static empty collections in Ks,
 * the lazily built XML serializer, a synchronized cache of compiled MIME regexes, a US culture and
 * one shared Random. Many helpers swallow exceptions and return a default, null or false, so
 * callers must check results rather than expect throws.
 */
#region USING_DIRECTIVES
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Mail;
using System.Drawing;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Resources;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using QUANEVIK.ZALDETOR.Caching;
#endregion USING_DIRECTIVES


namespace QUANEVIK.ZALDETOR {
	public class Stuff {
		#region Useful Constants

		/// <summary>
		/// Registry path of the Run key that both RunAtWindowsStartup methods open under
		/// LocalMachine.
		/// </summary>
		public const int MAX_PATH = 255;
		public const string RunAtWindowsStartupSubKeyName = @"Software\Microsoft\Windows\CurrentVersion\Run";

		/// <summary>
		/// Because of the Conditional attribute, calls to Noop are removed entirely from builds
		/// without the DEBUG symbol.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Noop () {
		}

		#endregion Useful Constants

		/// <summary>
		/// Returns true when the address equals IPAddress.None or its numeric Address value is
		/// zero, as with Ks.addrZero.
		/// </summary>
		static public bool IsIpAddressInitialized (IPAddress addr) {
			return (addr == IPAddress.None || 0 == addr.Address);
		}

		/// <summary>
		/// Converts both CRLF and lone CR endings to LF; CRLF is replaced first so it becomes one
		/// LF, not two. Example: "a\r\nb\rc" gives "a\nb\nc".
		/// </summary>
		public static string RNorR2N (string msg) {
			return msg.Replace ("\r\n", "\n").Replace ("\r", "\n");
		}

		/// <summary>
		/// Collapses CRLF to LF before expanding every LF to CRLF, so existing CRLF pairs are not
		/// doubled, and then drops NUL characters. Example: "a\nb\r\nc\0" gives "a\r\nb\r\nc".
		/// </summary>
		public static string N2RN (string msg) {
			return msg.Replace ("\r\n", "\n").Replace ("\n", "\r\n").Replace ("\0", "");
		}

		/// <summary>
		/// Single shared empty instances returned by helpers such as RegexMatches, Union, Intersect
		/// and the directory searches; every caller gets the same object, so anything added to one
		/// is seen by all.
		/// </summary>
		public class Ks {
			public static readonly BufferOffset bufferOffsetEmpty = new BufferOffset (new byte[0]);
			public static readonly NameValueCollection nvcEmpty = new NameValueCollection ();
			public static readonly string[] stringArrayEmpty = new string[0];
			public static readonly Hashtable htEmpty = new Hashtable (0);
			public static readonly ArrayList alEmpty = new ArrayList (0);
			public static readonly object[] oaEmpty = new object[0];
			public static readonly NameValueCollection[] nvcArrayEmpty = new NameValueCollection[0];
			public static readonly IList listEmpty = new ArrayList (0);
			public static readonly byte[] byteArrayEmpty = new byte[0];
			public static readonly uint[] uintArrayEmpty = new uint[0];

			public static readonly IPAddress addrLocalHost = IPAddress.Parse ("127.0.0.1");
			public static readonly IPAddress addrZero = new IPAddress (0);
		}

		#region Runtime XML Serializers
		/// <summary>
		/// Holds XML serializers built on demand, since constructing an XmlSerializer is costly and
		/// one instance can be reused.
		/// </summary>
		public class Serializers {
			private static object oLock = new object ();
			private static XmlSerializer SerializerDictionaryArray_p = null;

			/// <summary>
			/// The lock makes concurrent first callers agree on a single serializer; it reads and
			/// writes DictionaryEntry arrays for NameValueCollectionLoad and
			/// NameValueCollectionSave.
			/// </summary>
			public static XmlSerializer SerializerDictionaryArray {
				get {
					XmlSerializer ser;
					lock (oLock) {
						if (SerializerDictionaryArray_p == null)
							SerializerDictionaryArray_p = new XmlSerializer (typeof (DictionaryEntry[]), new System.Type[] { typeof (DictionaryEntry) });
						ser = SerializerDictionaryArray_p;
					}
					return ser;
				}
			}


		}
		#endregion Runtime XML Serializers
		#region Regex Common
		/// <summary>
		/// Shared compiled patterns; compiling once as static fields avoids rebuilding a regex per
		/// call.
		/// </summary>
		public class RegexCommon {
			public static readonly Regex RNRN = new Regex (@"\r\n\r\n", RegexOptions.Compiled);
			public static readonly Regex NN = new Regex (@"\n\n", RegexOptions.Compiled);
			public static readonly Regex RNRNorNN = new Regex (@"(\n\n)|(\r\n\r\n)", RegexOptions.Compiled);
			public static readonly Regex N = new Regex (@"\n", RegexOptions.Compiled);
			public static readonly Regex Space = new Regex (@" ", RegexOptions.Compiled);
			public static readonly Regex FileNameFriendly = new Regex (@"[^\w\.]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
			public static readonly Regex LineStart = new Regex (@"^", RegexOptions.Compiled | RegexOptions.Multiline);
			public static readonly Regex LineStop = new Regex (@"$", RegexOptions.Compiled | RegexOptions.Multiline);
			public static readonly Regex EmailAddress = new Regex (@"(.*)@(.*)\.(.*)", RegexOptions.Compiled);
			public static readonly Regex NonWordChar = new Regex (@"\W", RegexOptions.Compiled);
			public static readonly Regex WordChar = new Regex (@"\w", RegexOptions.Compiled);
			public static readonly Regex AttrVal = new Regex (@"([^\s=""]+)\s*=\s*""([^""]*)""", RegexOptions.Compiled);
			/// <summary>
			/// Captures a name and everything after the equals sign up to the first '$', since the
			/// class [^$] excludes a literal dollar sign; ParseLineAEqB relies on exactly two
			/// groups.
			/// </summary>
			public static readonly Regex AEqB = new Regex (@"\s*([^=\s]+)\s*=\s*([^$]*)", RegexOptions.Compiled);
			public static readonly Regex AEqQB = new Regex (@"\s*([^=\s]+)\s*=\s*""([^""]*)""", RegexOptions.Compiled);
			public static readonly Regex GetWords = new Regex (@"\W*(\w+)", RegexOptions.Compiled);
			public static readonly Regex NonDigit = new Regex (@"\D", RegexOptions.Compiled);
			/// <summary>
			/// Pulls the first two optionally negative integers out of text with any non-digits
			/// around them, for example "(-3, 12)" yields "-3" and "12".
			/// </summary>
			public static readonly Regex NumberPair = new Regex (@"\D*(-?\d+)\D*(-?\d+)\D*", RegexOptions.Compiled);
			public static readonly Regex Whitespace = new Regex (@"(\s+)", RegexOptions.Compiled);
			/// <summary>
			/// Matches star, question mark and every character in Path.InvalidPathChars;
			/// FindOrigFileName replaces such characters and SetPathVariable rejects values
			/// containing them.
			/// </summary>
			public static readonly Regex InvalidPathChars = new Regex (@"([\*\?" + new String (Path.InvalidPathChars) + @"])", RegexOptions.Compiled);

			/// <summary>
			/// Synchronized cache shared by every MimeExpression2Regex call, keyed by the raw MIME
			/// expression string.
			/// </summary>
			static ICache cacheRegex = Cache.Synchronized (new CacheBins (256));

			public static string MimeExpression2RegexString (string MimeExpression) {
				if (MimeExpression == null || "*/*" == MimeExpression || 0 == MimeExpression.Length)
					return null;
				string s = "";
				foreach (string s1 in MimeExpression.Split (';')) {
					if (s.Length > 0)
						s += "|";
					s += String.Format ("({0})", Regex.Escape (s1.Trim ()).Replace (@"\*", ".+"));
				}
				return s;
			}
			public static Regex MimeExpression2Regex (string MimeExpression) {
				Regex r = null;
				object o;
				// A cache hit skips compilation; the stored value may be null for match-everything
				// expressions, and null is returned in that case too.
				if (cacheRegex.Find (MimeExpression, out o))
					r = (Regex)o;
				else {
					string s = MimeExpression2RegexString (MimeExpression);
					if (s != null)
						r = new Regex (s, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
					// Null results are cached as well, so a match-everything expression is not
					// reparsed on the next call.
					cacheRegex.Add (MimeExpression, r);
				}
				return r;
			}

		}
		#endregion Regex Common

		/// <summary>
		/// Untyped holder for two values; Stream2Buf uses it to keep each read buffer with its byte
		/// count.
		/// </summary>
		public class Pair {
			public object a, b;
			public Pair (object a, object b) { this.a = a; this.b = b; }
		}

		/// <summary>
		/// Delegate shapes for calls taking no argument, one object, bool, string or EventArgs, or
		/// a Control with an optional value.
		/// </summary>
		public delegate bool DelegateBoolParams0 ();
		public delegate bool DelegateBoolParams1 (object o1);
		public delegate void DelegateParams0 ();
		public delegate void DelegateEventArgs (EventArgs e);
		public delegate void DelegateParams1 (Object o1);
		public delegate void DelegateParamsBool (bool b1);
		public delegate void DelegateParamsString (string s1);
		public delegate void DelegateControl (Control c);
		public delegate void DelegateControlBool (Control c, bool val);
		public delegate void DelegateControlObject (Control c, object o);
		public delegate void DelegateControlString (Control c, string val);

		#region General Programming Utility
		/// <summary>
		/// With end points excluded, Between(5, 1, 5, false) is false; with them included it is
		/// true.
		/// </summary>
		public static bool Between (long x, long low, long high, bool includeEndPoints) {
			if (!includeEndPoints)
				return (x > low && x < high);
			return (x >= low && x <= high);
		}

		/// <summary>
		/// The difference must be strictly less than range, so Within(10, 13, 3) is false.
		/// </summary>
		public static bool Within (long a, long b, long range) {
			return (Math.Abs (a - b) < range);
		}

		public static bool ContainsData (string s) {
			return (s != null && s.Length > 0);
		}

		/// <summary>
		/// Replaces the matched groups from the last one back to group 1
		/// </summary>
		public static string RegexGroupReplacements (string s, Regex r, string[] replacements) {
			// Working from the last group back keeps earlier group offsets valid, since each
			// replacement can change the string length after it. The replacements array needs one
			// entry per capture group, entry 0 for group 1; only the first match is used.
			if (s == null)
				return null;
			Match m = r.Match (s);
			for (int i = m.Groups.Count - 1; i > 0; i--) {
				Group g = m.Groups[i];
				s = StringReplaceSection (s, g.Index, g.Length, replacements[i - 1]);
			}
			return s;
		}

		public static string[] RegexMatches (string s, Regex r) {
			return RegexMatches (s, r, false);
		}

		public static string[] RegexMatches (string s, Regex r, bool repeat) {
			return RegexMatches (s, r, repeat, false);
		}

		/// <summary>
		/// Returns the text of capture groups 1 and up, never group 0; with repeat, the groups of
		/// every match are appended in match order. DiscardEmptyMatches drops groups that captured
		/// nothing.
		/// </summary>
		public static string[] RegexMatches (string s, Regex r, bool repeat, bool DiscardEmptyMatches) {
			if (s == null)
				return Ks.stringArrayEmpty;
			ArrayList al = null;
			int i, n;
			if (repeat) {
				MatchCollection mc = r.Matches (s);
				foreach (Match m in mc) {
					// The list is created lazily, sized for all groups of all matches, so with
					// repeat and no matches al stays null and an empty array is returned.
					if (al == null)
						al = new ArrayList (m.Groups.Count * mc.Count);
					for (i = 1, n = m.Groups.Count; i < n; i++) {
						Group g = m.Groups[i];
						string s2 = s.Substring (g.Index, g.Length);
						if (DiscardEmptyMatches == false || StringHasData (s2))
							al.Add (s2);
					}
				}

			} else {
				Match m = r.Match (s);
				al = new ArrayList (m.Groups.Count);
				for (i = 1, n = m.Groups.Count; i < n; i++) {
					Group g = m.Groups[i];
					string s2 = s.Substring (g.Index, g.Length);
					if (DiscardEmptyMatches == false || StringHasData (s2))
						al.Add (s2);
				}
			}
			return (al == null) ? new string[0] : (string[])al.ToArray (typeof (string));
		}

		/// <summary>
		/// Splits on commas, so values cannot contain commas. Example: "a = 1, b=2" gives a=1 and
		/// b=2; pieces without an equals sign are skipped because they do not yield exactly two
		/// groups.
		/// </summary>
		static public NameValueCollection ParseLineAEqB (string line) {
			NameValueCollection col = new NameValueCollection ();
			foreach (string val in line.Split (',')) {
				string[] bits = RegexMatches (val, Stuff.RegexCommon.AEqB, false);
				if (2 == bits.Length)
					col.Add (bits[0].Trim (), bits[1].Trim ());
			}
			return col;
		}

		/// <summary>
		/// An empty value is treated like a missing one and yields the default.
		/// </summary>
		static public string NameValueCollectionFind (NameValueCollection nvc, string name, string missing) {
			string s = nvc.Get (name);
			return (s == null || 0 == s.Length) ? missing : s;
		}

		/// <summary>
		/// The default is turned to text and back with the current culture, so Convert.ToDecimal
		/// throws if a stored value is not a valid decimal.
		/// </summary>
		static public decimal NameValueCollectionFind (NameValueCollection nvc, string name, decimal missing) {
			string s = NameValueCollectionFind (nvc, name, missing.ToString ());
			return Convert.ToDecimal (s);
		}

		/// <summary>
		/// A key holding several values yields one entry per value, so
		/// ArrayDictionaryEntries2NameValueCollection can rebuild them with Add.
		/// </summary>
		static public DictionaryEntry[] NameValueCollection2ArrayDictionaryEntries (NameValueCollection nvc) {
			ArrayList al = new ArrayList (nvc.Keys.Count);
			foreach (string key in nvc.Keys) {
				foreach (string val in nvc.GetValues (key))
					al.Add (new DictionaryEntry (key, val));
			}
			return (DictionaryEntry[])al.ToArray (typeof (DictionaryEntry));
		}

		static public NameValueCollection ArrayDictionaryEntries2NameValueCollection (DictionaryEntry[] des) {
			NameValueCollection nvc = new NameValueCollection ();
			if (des != null)
				foreach (DictionaryEntry de in des)
					nvc.Add (de.Key.ToString (), de.Value.ToString ());
			return nvc;
		}

		/// <summary>
		/// Any failure, including a missing file or bad XML, yields an empty collection instead of
		/// an exception.
		/// </summary>
		static public NameValueCollection NameValueCollectionLoad (string Filename) {
			try {
				// The stream is closed when the using block ends.
				using (Stream st = File.OpenRead (Filename)) {
					DictionaryEntry[] des = (DictionaryEntry[])Serializers.SerializerDictionaryArray.Deserialize (st);
					return ArrayDictionaryEntries2NameValueCollection (des);
				}
			} catch (Exception) {
				return new NameValueCollection ();
			}
		}

		static public void NameValueCollectionSave (string Filename, NameValueCollection nvc) {
			// File.Create replaces any existing file; the data goes through the same serializer
			// that NameValueCollectionLoad reads with.
			Stream st = File.Create (Filename);
			DictionaryEntry[] des = NameValueCollection2ArrayDictionaryEntries (nvc);
			Serializers.SerializerDictionaryArray.Serialize (st, des);
			st.Close ();
		}


		/// <summary>
		/// A null EventArgs is swapped for EventArgs.Empty. When ThrowException is false, handler
		/// exceptions are logged and not passed on.
		/// </summary>
		public static void InvokeEvent (EventHandler h, object sender, EventArgs e, bool ThrowException) {
			if (h != null)
				try { if (e == null) e = EventArgs.Empty; h (sender, e); } catch (Exception ex) { if (ThrowException == true) throw ex; DebugMessages.WriteException (ex); }
		}

		public static string Object2String (object o) {
			return Object2String (o, "");
		}
		public static string Object2String (object o, string NullValue) {
			return (o != null) ? o.ToString () : NullValue;
		}

		/// <summary>
		/// The search pattern filters only the top level: below each matched directory every
		/// subdirectory is added, since recursion passes an empty pattern. Example: pattern "b*"
		/// under C:\a returns C:\a\b1 and everything below it, but not C:\a\c\b2.
		/// </summary>
		public static string[] GetMatchingDirectories (string path, string searchCriteria, bool Recurse) {
			try {
				ArrayList al = new ArrayList ();
				string[] ssSub = (searchCriteria != "") ? Directory.GetDirectories (path, searchCriteria) : Directory.GetDirectories (path);
				al.AddRange (ssSub);
				if (Recurse)
					foreach (string sSub in ssSub)
						al.AddRange (GetMatchingDirectories (sSub, "", Recurse));
				return (string[])al.ToArray (typeof (string));
			} catch (DirectoryNotFoundException) {
				return Ks.stringArrayEmpty;
			}
		}

		/// <summary>
		/// Unlike GetMatchingDirectories, the file pattern applies at every level, while every
		/// subdirectory is walked. A directory that vanishes mid-walk makes the whole call return
		/// the shared empty array.
		/// </summary>
		public static string[] GetMatchingFiles (string path, string searchCriteria, bool Recurse) {
			try {
				string[] ss = (searchCriteria != "") ? Directory.GetFiles (path, searchCriteria) : Directory.GetFiles (path);
				string[] ssSubs = Recurse ? Directory.GetDirectories (path) : Ks.stringArrayEmpty;
				if (ssSubs.Length == 0)
					return ss;
				ArrayList al = new ArrayList (ss);
				foreach (string subpath in ssSubs)
					al.AddRange (GetMatchingFiles (subpath, searchCriteria, Recurse));
				return (string[])al.ToArray (typeof (string));
			} catch (DirectoryNotFoundException) {
				return Ks.stringArrayEmpty;
			}
		}


		/// <summary>
		/// The comparison is case-insensitive, and a separator is appended first so a folder
		/// "C:\foo" does not match "C:\foobar\x.txt".
		/// </summary>
		public static bool IsFileInFolderPath (string Folder, string FullFileName) {
			if (StringHasNoData (Folder))
				return false;
			FullFileName = FullFileName.ToLower ();
			Folder = Folder.ToLower ();
			if (Folder[Folder.Length - 1] != Path.DirectorySeparatorChar)
				Folder += Path.DirectorySeparatorChar;
			return 0 == FullFileName.IndexOf (Folder);
		}

		/// <summary>
		/// Orders false before true.
		/// </summary>
		public static int Compare (bool b1, bool b2) {
			return (b1 == b2) ? 0 : (b1) ? 1 : -1;
		}
		public static int Compare (long n1, long n2) {
			return (n1 == n2) ? 0 : (n1 < n2) ? -1 : 1;
		}
		public static int Compare (double n1, double n2) {
			return (n1 == n2) ? 0 : (n1 < n2) ? -1 : 1;
		}

		/// <summary>
		/// Nulls sort first, two nulls are equal. If only the second object is IComparable its
		/// result is negated; if neither is, they count as equal. Example: Compare(null, 5) is -1.
		/// </summary>
		public static int Compare (object o1, object o2) {
			return (o1 == null || o2 == null) ?
				(o1 != null) ? 1 : (o2 != null) ? -1 : 0 : (o1 is IComparable) ?
				((IComparable)o1).CompareTo (o2) : (o2 is IComparable) ?
				-((IComparable)o2).CompareTo (o1) : 0;
		}

		/// <summary>
		/// Example: ("abcdef", 2, 2, "X") gives "abXef".
		/// </summary>
		public static string StringReplaceSection (string s, int offset, int length, string sReplace) {
			return s.Substring (0, offset) + sReplace + s.Substring (offset + length);
		}
		/// <summary>
		/// Returns s from the first occurrence of start onward, or notfound when start is absent.
		/// </summary>
		public static string StringStartingWith (string s, string start, string notfound) {
			int i = s.IndexOf (start);
			if (i < 0)
				return notfound;
			if (0 == i)
				return s;
			return s.Substring (i);
		}



		#endregion General Programming Utility

		#region Sorting And Searching
		/// <summary>
		/// Pop and Push use the end of the list as the top of a stack.
		/// </summary>
		public static object Pop (IList list) {
			if (list.Count == 0)
				throw new InvalidOperationException ("Cannot Pop Item from empty list");
			object o = list[list.Count - 1];
			list.RemoveAt (list.Count - 1);
			return o;
		}
		public static void Push (IList list, object o) {
			list.Add (o);
		}

		public static IList Sublist (IList list, int startIndex) {
			return Sublist (list, startIndex, list.Count - startIndex);
		}
		/// <summary>
		/// Copies the range into a new object array, so later changes to the source list do not
		/// show in the result.
		/// </summary>
		public static IList Sublist (IList list, int startIndex, int Length) {
			object[] os = new object[Length];
			for (int j = 0; j < Length; j++)
				os[j] = list[j + startIndex];
			return os;
		}
		#endregion Sorting And Searching

		#region HashTable Utility
		/// <summary>
		/// Entries already in htmain win, because HashTableAdd never overwrites.
		/// </summary>
		public static void HashTableMerge (Hashtable htmain, Hashtable htaux) {
			IDictionaryEnumerator ide = htaux.GetEnumerator ();
			while (ide.MoveNext ()) {
				DictionaryEntry de = (DictionaryEntry)ide.Current;
				HashTableAdd (htmain, de.Key, de.Value);
			}
		}
		/// <summary>
		/// This will only set the value if key is not already in the list
		/// </summary>
		public static bool HashTableAdd (Hashtable ht, object key, object val) {
			// Exceptions such as a null key are swallowed and reported as false, the same result
			// as an existing key.
			bool made = false;
			try {
				if (!ht.Contains (key)) {
					ht.Add (key, val);
					made = true;
				}
			} catch (Exception) { }
			return made;
		}
		/// <summary>
		/// This will set the value, regardless of whether it is in the list or not already
		/// If key is null, this will do nothing
		/// </summary>
		public static void HashTableSet (Hashtable ht, object key, object val) {
			if (key != null)
				ht[key] = val;
		}
		/// <summary>
		/// Returns true even when the key was absent; false only if Remove throws, as with a null
		/// key.
		/// </summary>
		public static bool HashTableRemove (Hashtable ht, object key) {
			try {
				ht.Remove (key);
				return true;
			} catch (Exception) {
			}
			return false;
		}

		public static object HashTableFind (Hashtable ht, object key) {
			return HashTableFind (ht, key, null);
		}

		public static string KillWhitespace (string s) {
			return RegexCommon.Whitespace.Replace (s, "");
		}

		/// <summary>
		/// A null key, a missing key or a throwing lookup all return MissingVal.
		/// </summary>
		public static object HashTableFind (Hashtable ht, object key, object MissingVal) {
			object o = MissingVal;
			try {
				if (key != null && ht.ContainsKey (key))
					o = ht[key];
			} catch (Exception) { }
			return o;
		}

		public static void RemoveItems (Hashtable ht, ICollection keys) {
			if (keys == null)
				return;
			foreach (object o in keys)
				HashTableRemove (ht, o);
		}

		/// <summary>
		/// Removes one occurrence of each key; duplicates already in items remain.
		/// </summary>
		public static void RemoveItems (IList items, ICollection keys) {
			if (keys == null)
				return;
			foreach (object o in keys)
				if (items.Contains (o))
					items.Remove (o);
		}

		/// <summary>
		/// This is handy when you don't know the type of the key and
		/// you don't need to know it
		/// Useful for quickly getting the head of the list, if you believe
		/// that many items access the head.
		/// </summary>
		public static object GetAnyItem (ICollection col) {
			// Returns the first item the enumerator yields.
			foreach (object o in col)
				return o;
			throw new IndexOutOfRangeException ("Collection must have at least 1 item");
		}
		#endregion HashTable utility
		#region FileSystem Helper
		/// <summary>
		/// Avoids doubling the separator when path already ends with one; an empty or null path
		/// returns FileName alone.
		/// </summary>
		public static string ConcatPaths (string path, string FileName) {
			if (path == null || path.Length == 0)
				return FileName;
			return (Path.DirectorySeparatorChar == path[path.Length - 1]) ? path + FileName : String.Format (@"{0}{1}{2}", path, Path.DirectorySeparatorChar, FileName);
		}
		#endregion FileSystem Helper

		#region ArrayList utility
		/// <summary>
		/// Reuses an existing list so other holders of that reference see the new contents; a null
		/// src leaves it empty.
		/// </summary>
		public static void ArrayListSet (ref ArrayList dest, ICollection src) {
			if (dest == null)
				dest = (src == null) ? new ArrayList (0) : new ArrayList (src);
			else {
				dest.Clear ();
				if (src != null)
					dest.AddRange (src);
			}
		}
		public static void ArrayListAdd (ref ArrayList dest, object o) {
			if (dest == null)
				dest = new ArrayList (4);
			dest.Add (o);
		}
		/// <summary>
		/// Nothing is allocated for a null or empty source, so dest may still be null afterwards.
		/// </summary>
		public static void ArrayListAddRange (ref ArrayList dest, ICollection col) {
			if (col == null || col.Count == 0)
				return;
			if (dest == null)
				dest = new ArrayList (col);
			else
				dest.AddRange (col);
			return;
		}
		/// <summary>
		/// Make a copy of the list without duplicates
		/// </summary>
		public static ArrayList Uniqueify (ICollection col) {
			// When there are no duplicates the copy keeps the original order; otherwise it is
			// built from the hashtable keys, whose order is not defined. Example: [a, b, a] gives
			// two items in hashtable order.
			Hashtable ht = new Hashtable (col.Count);
			foreach (object o in col)
				HashTableAdd (ht, o, true);
			if (ht.Count == col.Count)
				return new ArrayList (col);
			ArrayList x = new ArrayList (ht.Count);
			foreach (object o in ht.Keys)
				x.Add (o);
			return x;
		}
		public static ArrayList Merge (ICollection col1, ICollection col2) {
			ArrayList l = new ArrayList (col1.Count + col2.Count);
			l.AddRange (col1);
			l.AddRange (col2);
			return Uniqueify (l);
		}
		/// <summary>
		/// When one side is null the other is returned as is, not copied. Duplicates already in
		/// col1 are kept, and each Contains check scans the whole list.
		/// </summary>
		public static ICollection Union (ICollection col1, ICollection col2) {
			if (col1 == null && col2 == null) return Ks.alEmpty;
			else if (col1 == null) return col2;
			else if (col2 == null) return col1;
			else {
				ArrayList l = new ArrayList (col1);
				foreach (object o in col2) {
					if (!l.Contains (o))
						l.Add (o);
				}
				return l;
			}
		}

		/// <summary>
		/// Keys seen in col1 are marked 1 and raised to 2 when seen in col2, so only keys present
		/// in both are returned, once each and in hashtable order.
		/// </summary>
		public static ArrayList Intersect (ICollection col1, ICollection col2) {
			if (col1 == null || col1.Count == 0 || col2 == null || col2.Count == 0) return Ks.alEmpty;
			ArrayList l = new ArrayList (col1.Count + col2.Count);
			Hashtable ht = new Hashtable (col1.Count);
			foreach (object o in col1)
				ht[o] = 1;
			foreach (object o in col2)
				if (ht.ContainsKey (o))
					ht[o] = 2;
			foreach (object o in ht.Keys)
				if (2 == (int)ht[o])
					l.Add (o);
			return l;
		}


		/// <summary>
		/// Escapes and deduplicates each string and joins them as alternatives. Example: "a.b", "c"
		/// gives "(a\.b)|(c)".
		/// </summary>
		public static string RegexStringFromStringList (IList strings) {
			StringBuilder sb = new StringBuilder ();
			strings = Uniqueify (strings);
			foreach (string s in strings)
				sb.AppendFormat ((sb.Length != 0) ? "|({0})" : "({0})", Regex.Escape (s));
			return sb.ToString ();
		}
		#endregion ArrayList utility
		#region Network Utility
		/// <summary>
		/// Example: Addr -1 and Port 80 give 0x00000050FFFFFFFF.
		/// </summary>
		public static ulong NumFromAddrPort (int Addr, int Port) {
			// The address fills the low 32 bits and the port the high 32 bits. Addr is taken as
			// unsigned so it does not spill into the port bits.
			return (((ulong)(uint)Addr) | (((ulong)Port) << 32));
		}

		#endregion Network Utility
		#region Time Utilities
		public static DateTime TickCount2DateTime (int TickCount) {
			// this should come out fairly close to the right answer, but won't be exact
			DateTime dtNow = DateTime.Now;
			int TickCountNow = System.Environment.TickCount;
			// Shifts the current time by the difference between the given and current tick counts;
			// a tick count 1000 behind now gives the time one second ago.
			return dtNow.AddMilliseconds (TickCount - TickCountNow);
		}
		#endregion Time Utilities



		/// <summary>
		/// Clamps newVal into [minVal, maxVal] and raises High if needed so Low never exceeds High.
		/// Example: range 0..100, newVal 150, High 50 gives Low 100, High 100.
		/// </summary>
		public static void SetLowValue (ref int Low, ref int High, int newVal, int minVal, int maxVal) {
			Low = Math.Min (maxVal, Math.Max (minVal, newVal));
			High = Math.Max (Low, High);
		}

		/// <summary>
		/// Mirror of SetLowValue: High is clamped and Low lowered if needed.
		/// </summary>
		public static void SetHighValue (ref int Low, ref int High, int newVal, int minVal, int maxVal) {
			High = Math.Min (maxVal, Math.Max (minVal, newVal));
			Low = Math.Min (Low, High);
		}


		#region Conversions
		/// <summary>
		/// Null, empty or unparsable text returns Default; parsing uses the current culture.
		/// </summary>
		public static long ParseInt64 (string s, long Default) {
			try { if (s != null && "" != s) return Int64.Parse (s); } catch (Exception) { }
			return Default;
		}

		public static int ParseInt32 (string s, int Default) {
			try { if (s != null && "" != s) return Int32.Parse (s); } catch (Exception) { }
			return Default;
		}

		/// <summary>
		/// Puts a space before every capital after the first character, so "IPAddress" becomes "I P
		/// Address".
		/// </summary>
		public static string SpacedStringFromCamelString (string camel) {
			string s = "";
			for (int i = 0; i < camel.Length; i++) {
				char c = camel[i];
				if (i > 0 && Char.IsUpper (c))
					s += " ";
				s += c;
			}
			return s;
		}
		#endregion Conversions

		#region String Helper
		public static bool ArrayHasData (System.Array a) {
			return ((a != null) && (a.Length != 0));
		}
		public static bool ArrayHasData (ICollection col) {
			return ((col != null) && (col.Count != 0));
		}
		public static bool StringHasData (string s) {
			return ((s != null) && (s.Length != 0));
		}
		public static bool StringHasNoData (string s) {
			return ((s == null) || (s.Length == 0));
		}

		/// <summary>
		/// Splits at the first or last sep. Example: "a=b=c" with "=" gives "a" and "b=c" for
		/// first, "a=b" and "c" for last; without sep, left is s and right is empty.
		/// </summary>
		public static void StringSides (string s, string sep, bool first, out string left, out string right) {
			int i = (first) ? s.IndexOf (sep) : s.LastIndexOf (sep);
			left = right = "";
			if (i < 0) {
				left = s;
				return;
			}
			left = s.Substring (0, i);
			right = s.Substring (i + sep.Length);
		}

		public static string StringLeft (string s, string sep, bool first) {
			string left, right;
			StringSides (s, sep, first, out left, out right);
			return left;
		}
		public static string StringRight (string s, string sep, bool first) {
			string left, right;
			StringSides (s, sep, first, out left, out right);
			return right;
		}

		public static ICollection SubStrings (string s, int MinLen) {
			Hashtable ht = new Hashtable ();
			ArrayList al = new ArrayList ();
			int len = s.Length;
			// Collects each distinct substring of at least MinLen characters, in first-seen order.
			// Start indices run up to len - MinLen, so the last MinLen characters are included.
			for (int i = 0; i <= len - MinLen; i++) {
				for (int j = i + MinLen; j <= len; j++) {
					string s2 = s.Substring (i, j - i);
					// HashTableAdd returns false for a substring already seen, which keeps
					// duplicates out of the list. Example: "abc" with MinLen 2 gives "ab", "abc",
					// "bc".
					if (HashTableAdd (ht, s2, 1))
						al.Add (s2);
				}
			}
			return al;
		}

		/// <summary>
		/// Every element must be a string, or the typed ToArray throws.
		/// </summary>
		public static string[] StringCollectionToStringArray (ICollection col) {
			ArrayList al = (col is ArrayList) ? (ArrayList)col : new ArrayList (col);
			return (string[])al.ToArray (typeof (string));
		}

		/// <summary>
		/// Example: "Hi, there!" gives "Hi" and "there".
		/// </summary>
		public static string[] TokenizeString (string s) {
			string[] ss = RegexMatches (s, Stuff.RegexCommon.GetWords, true);
			return ss;
		}


		/// <summary>
		/// Randomize order of this item
		/// </summary>
		public static void ShuffleList (IList list, System.Random random) {
			// Each position is swapped with a random position anywhere in the list; a null random
			// falls back to the shared Stuff.random.
			if (random == null)
				random = Stuff.random;
			int n = list.Count;
			for (int i = 0; i < n; i++) {
				int i2 = random.Next (n);
				object o = list[i];
				list[i] = list[i2];
				list[i2] = o;
			}
		}


		#endregion String Helper

		#region Collections
		/// <summary>
		/// Convert nvc to Hashtable
		/// </summary>
		public static Hashtable HashtableFromNameValueCollection (NameValueCollection nvc) {
			// For names with several values, Get returns them joined by commas as one string.
			Hashtable ht = new Hashtable (nvc.Count);
			foreach (string sName in nvc.Keys)
				HashTableAdd (ht, sName, nvc.Get (sName));
			return ht;
		}

		public static Hashtable HashtableFromIList (IList keys) {
			return HashtableFromIList (keys, true, null);
		}
		/// <summary>
		/// Every key maps to the same val; keys already in a supplied table keep their values.
		/// </summary>
		public static Hashtable HashtableFromIList (IList keys, object val, Hashtable ht) {
			if (ht == null)
				ht = new Hashtable (keys.Count);
			foreach (object key in keys)
				HashTableAdd (ht, key, val);
			return ht;
		}

		/// <summary>
		/// Each element must be a list of at least two items, item 0 being the key and item 1 the
		/// value; the first pair for a key wins.
		/// </summary>
		public static Hashtable HashtableFromCollectionList (ICollection col, Hashtable ht) {
			if (ht == null)
				ht = new Hashtable (col.Count);
			foreach (IList l in col) {
				HashTableAdd (ht, l[0], l[1]);
			}
			return ht;
		}


		#endregion Collections
		#region File Helper

		public static System.Uri Filename2Uri (string filename) {
			return new System.Uri (@"file:" + filename);
		}

		/// <summary>
		/// Turns the string into bytes and wraps them in a stream through the Raw helpers.
		/// </summary>
		public static Stream String2Stream (string s) {
			return Raw.Buf2Stream (Raw.String2Buf (s), false);
		}

		public static byte[] Stream2Buf (Stream st) { return Stream2Buf (st, long.MaxValue); }

		/// <summary>
		/// The MemoryStream shortcut applies only when fewer than MaxSize bytes remain; from
		/// position 0 the whole buffer is returned, and larger or oddly placed streams fall through
		/// to the general loop.
		/// </summary>
		public static byte[] Stream2Buf (Stream st, long MaxSize) {
			// This is an optimized path that will speed up this operation
			if (st is MemoryStream) {
				MemoryStream msr = (MemoryStream)st;
				long nLeftToRead = msr.Length - msr.Position;
				if (nLeftToRead < MaxSize) {
					if (0 == msr.Position)
						return msr.ToArray ();
					if (nLeftToRead < int.MaxValue && msr.Position < int.MaxValue)
						return Raw.Xerox (msr.ToArray (), (int)msr.Position, (int)nLeftToRead);
				}
			}

			byte[] buf = null;
			ArrayList al = new ArrayList ();
			int j = 0;
			int i = 0;
			// Reads in 1 KB chunks, each kept with its byte count, until Read returns 0 or the
			// total passes MaxSize. Example: a 2500-byte stream reads 1024, 1024 and 452 bytes,
			// then 0, and the chunks are copied into one 2500-byte array.
			do {
				buf = new byte[1024];
				j = st.Read (buf, 0, buf.Length);
				if (j <= 0)
					break;
				al.Add (new Stuff.Pair (buf, j));
				i += j;
			} while (i <= MaxSize);
			// The loop can read up to one chunk past MaxSize before this check throws.
			if (i > MaxSize)
				throw new Exception ("Stream2Buf Maximum Size Has Been Exceeded");
			buf = new byte[i];
			i = 0;
			for (int k = 0; k < al.Count; k++) {
				j = (int)((Stuff.Pair)al[k]).b;
				Array.Copy ((byte[])((Stuff.Pair)al[k]).a, 0, buf, i, j);
				i += j;
			}

			return buf;
		}

		public static void StreamRead (Stream st, byte[] buf, int offset, int count) {
			int i = 0, j = 0;
			// Loops until count bytes arrive, because Read may return short. A stream that ends
			// early throws EndOfStreamException.
			while (i < count) {
				j = st.Read (buf, offset + i, count - i);
				if (j <= 0)
					throw new EndOfStreamException ();
				i += j;
			}
		}
		/// <summary>
		/// Allocates exactly count bytes and fills them, or throws EndOfStreamException if the
		/// stream ends first.
		/// </summary>
		public static byte[] StreamRead (Stream st, int count) {
			byte[] buf = new byte[count];
			Stuff.StreamRead (st, buf, 0, count);
			return buf;
		}
		public static void StreamWrite (Stream st, byte[] buffer) {
			st.Write (buffer, 0, buffer.Length);
		}

		/// <summary>
		/// ASCII is used when no encoding is given. The reader is not closed, so the stream stays
		/// open and the caller keeps ownership.
		/// </summary>
		public static string StringFromStream (Stream st, Encoding enc) {
			if (enc == null)
				enc = Encoding.ASCII;
			StreamReader stb = new StreamReader (st, enc);
			string s = stb.ReadToEnd ();
			return s;
		}

		/// <summary>
		/// Done as copy then delete so an existing dest is overwritten; if the delete fails, both
		/// files remain.
		/// </summary>
		public static void FileMoveOverwrite (string src, string dest) {
			File.Copy (src, dest, true);
			File.Delete (src);
		}

		/// <summary>
		/// Returns the file's bytes if it exists, otherwise writes Data to a new file and returns
		/// Data. With CreateIfNotThere, an existing empty file is deleted first and rewritten with
		/// Data. Errors are logged and Data, or whatever was read, is returned.
		/// </summary>
		public static byte[] FileReadOrCreate (string FileName, bool CreateIfNotThere, byte[] Data) {
			bool Create = CreateIfNotThere;
			Stream streamIn = null;
			byte[] buf = Data;
			try {
				// If the file is empty then delete it
				if (Create && File.Exists (FileName) && 0 == new FileInfo (FileName).Length)
					File.Delete (FileName);

				if (false == File.Exists (FileName)) {
					if (CreateIfNotThere) {
						streamIn = File.Create (FileName);
						streamIn.Write (buf, 0, buf.Length);
					}
				} else {
					streamIn = File.OpenRead (FileName);
					buf = Stream2Buf (streamIn);
				}
			} catch (Exception e) {
				DebugMessages.WriteException (e);
			}
			if (streamIn != null)
				streamIn.Close ();
			return buf;
		}



		/// <summary>
		/// The resource bytes are written to the current directory only when that file is missing
		/// or empty; the path is returned either way.
		/// </summary>
		public static string ResourceObjectOrFile2Filename (ResourceManager r, string name) {
			byte[] buf;
			string sFile = Stuff.ConcatPaths (System.Environment.CurrentDirectory, name);
			buf = (byte[])r.GetObject (name);
			buf = Stuff.FileReadOrCreate (sFile, true, buf);
			return sFile;
		}

		/// <summary>
		/// Reads the whole file as ASCII; null means it could not be opened or read.
		/// </summary>
		public static string GetFileAsText (string FileName) {
			string s = null;
			Stream streamIn = null;
			try {
				streamIn = File.OpenRead (FileName);
				s = StringFromStream (streamIn, null);
			} catch (System.Exception) { }

			if (streamIn != null) {
				streamIn.Close ();
				streamIn = null;
			}

			return s;
		}

		/// <summary>
		/// Sends the default request for the URL and reads the response as ASCII; any failure
		/// returns null.
		/// </summary>
		public static string GetUrlPayloadAsText (string url) {
			string s = null;
			try {
				WebRequest webrequest = HttpWebRequest.Create (url);
				WebResponse webresponse = webrequest.GetResponse ();
				Stream streamIn = webresponse.GetResponseStream ();
				s = StringFromStream (streamIn, null);
			} catch (Exception) { }
			return s;
		}

		/// <summary>
		/// Sends Data as a form-encoded body with the given method; the content length must be set
		/// before the request stream is opened. Failures are logged and return null.
		/// </summary>
		public static string GetUrlPayloadAsText (string url, string Method, byte[] Data) {
			string s = null;
			try {
				WebRequest webrequest = HttpWebRequest.Create (url);
				webrequest.Method = Method;
				webrequest.ContentType = "application/x-www-form-urlencoded";
				webrequest.ContentLength = Data.Length;
				Stream streamRequest = webrequest.GetRequestStream ();
				streamRequest.Write (Data, 0, Data.Length);
				WebResponse webresponse = webrequest.GetResponse ();
				Stream streamIn = webresponse.GetResponseStream ();
				s = StringFromStream (streamIn, null);
			} catch (Exception e) { DebugMessages.WriteException (e); }
			return s;
		}

		/// <summary>
		/// Returns true once the process starts; it does not wait for the process to exit.
		/// </summary>
		public static bool Execute (string FileName, string Args) {
			bool bRet = false;
			try {
				System.Diagnostics.Process p = new System.Diagnostics.Process ();
				p.StartInfo.FileName = FileName;
				p.StartInfo.Arguments = Args;
				p.Start ();
				bRet = true;
			} catch (Exception e) {
				DebugMessages.WriteException (e);
			}
			return bRet;
		}


		/// <summary>
		/// Counts processes with this process's name, which includes the current one, so exactly
		/// one means no other instance is running.
		/// </summary>
		public static bool IsOnlyInstance {
			get {
				string nm = Process.GetCurrentProcess ().ProcessName;
				Process[] ps = Process.GetProcessesByName (nm);
				return (1 == ps.Length);
			}
		}

		/// <summary>
		/// Using FileInfo.DirectoryName will throw an exception for long
		/// filenames.  This deals with it
		/// </summary>
		public static string GetDirectoryName (string FullFileName) {
			// In the fallback, the directory is the text before the first occurrence of the file
			// name, with one trailing separator removed.
			string RootDir;
			try {
				RootDir = Path.GetDirectoryName (FullFileName);
			} catch (PathTooLongException) {
				string FileName = Path.GetFileName (FullFileName);
				RootDir = Stuff.StringLeft (FullFileName, FileName, true);
				int j = RootDir.Length - 1;
				if (j > -1 && RootDir[j] == Path.DirectorySeparatorChar)
					RootDir = RootDir.Substring (0, j);
			}
			return RootDir;
		}

		/// <summary>
		/// The DataSet is cleared first, so a missing or unreadable file leaves it empty; read
		/// errors are logged.
		/// </summary>
		public static void DataSetLoadFromXml (DataSet ds, string Filename) {
			ds.Clear ();
			if (File.Exists (Filename))
				try { ds.ReadXml (Filename); } catch (System.Exception e) { DebugMessages.WriteException (e); }
		}

		public static void DataSetSaveToXml (DataSet ds, string Filename) {
			// Writing to a temporary file first keeps the old file intact if WriteXml throws; only
			// then is it replaced.
			string TempFileName = System.IO.Path.GetTempFileName ();
			ds.WriteXml (TempFileName);
			System.IO.File.Delete (Filename);
			System.IO.File.Move (TempFileName, Filename);
			// just in case the old one is still hanging around, just get rid of it
			// we don't need a backup at this point.
			System.IO.File.Delete (TempFileName);
		}


		/// <summary>
		/// Creates the directory specified if it doesn't exist.
		/// returns the first filename that looks like FileName that
		/// doesn't yet exist.
		/// </summary>
		static Regex rParenNum = new Regex (@" (\d*)$", RegexOptions.Compiled);
		/// <summary>
		/// Invalid path characters become spaces. For paths over 250 characters the file name is
		/// cut to fit and marked "[+]" before the extension. Example: a 300-character path ending
		/// ".txt" gives iShortenBy 300 - 244 = 56, so the result is 300 - 56 + 3 = 247 characters.
		/// </summary>
		public static string FindOrigFileName (string path) {
			string ext = null, begin = null;
			int i = 1;
			path = RegexCommon.InvalidPathChars.Replace (path, " ");
			string RootDir = GetDirectoryName (path);
			if (path.Length > 250) {
				// The strategy will be to take the extension, and keep it
				// and then the filename, which I will strip to the right length
				// and then put both together to keep the extension.
				string FileName = Path.GetFileNameWithoutExtension (path);
				string FileExt = Path.GetExtension (path);
				int iShortenBy = path.Length - (248 - FileExt.Length);
				if (FileName.Length > iShortenBy) { // this should always be so
					FileName = FileName.Substring (0, FileName.Length - iShortenBy);
					FileName = FileName + "[+]" + FileExt;
				}
				path = Stuff.ConcatPaths (RootDir, FileName);
			}
			// The parent directory must exist before File.Open with CreateNew can succeed.
			Directory.CreateDirectory (RootDir);
			while (true) {
				try {
					// CreateNew fails with IOException if the file exists; on success the empty
					// file is left in place, reserving the name.
					Stream s = File.Open (path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
					if (s != null)
						s.Close ();
					return path;
				} catch (System.IO.IOException) {
					// The base name and extension are worked out once, on the first collision;
					// later tries only bump the counter.
					if (begin == null) {
						ext = Path.GetExtension (path);
						begin = Stuff.ConcatPaths (RootDir, Path.GetFileNameWithoutExtension (path));
						// rParenNum matches a space followed by trailing digits at the end of the
						// name; group 1 holds those digits.
						string[] locMatches = Stuff.RegexMatches (begin, rParenNum, false);
						if (locMatches.Length == 1) {
							int locIndex = begin.LastIndexOf (" (");
							if (locIndex >= 0) {
								// Keeps the text before the trailing " (n)" suffix so the counter
								// can resume from the existing number.
								begin = begin.Substring (0, locIndex);
								i = Convert.ToInt32 (locMatches[0]) + 1;
							}
						}
					}
					// Numbered candidates look like "report (1).txt", "report (2).txt" and so on
					// until one can be created.
					path = String.Format ("{0} ({1}){2}", begin, i++, ext);
				}
			}
		}
		#endregion File Helper
		#region OS Helper
		/// <summary>
		/// Star and question mark are rejected along with Path.InvalidPathChars. On rejection Var
		/// is unchanged, and the call throws or returns false depending on ThrowOnError.
		/// </summary>
		public static bool SetPathVariable (ref string Var, string Value, bool ThrowOnError) {
			if (RegexCommon.InvalidPathChars.IsMatch (Value)) {
				string msg = String.Format ("Could not change Path from [{0}] to [{1}] because it contained InvalidPathChars", Var, Value);
				DebugMessages.WriteLine (msg);
				if (ThrowOnError)
					throw new Exception (msg);
				return false;
			}
			Var = Value;
			return true;
		}


		/// <summary>
		/// Writes two entries under ClassesRoot: the extension key, with Description as its default
		/// value plus its content type, and the MIME database key pointing back to the extension.
		/// </summary>
		public static void RegisterExtension (string Extension, string Mime, string Description) {
			RegistryKey keyExt = null;
			try {
				keyExt = Registry.ClassesRoot.CreateSubKey (Extension);
				keyExt.SetValue (null, Description);
				keyExt.SetValue ("Content Type", Mime);
				keyExt.Close ();
				// Nulling after Close stops the finally block from closing this key a second time.
				keyExt = null;
				keyExt = Registry.ClassesRoot.CreateSubKey (@"MIME\Database\Content Type\" + Mime);
				keyExt.SetValue (null, Description);
				keyExt.SetValue ("Extension", Extension);
			} finally {
				if (keyExt != null) keyExt.Close ();
			}
		}

		#region Run@Startup
		/// <summary>
		/// True only when the value exists as a string and RunValue matches it. A missing Run key
		/// makes GetValue throw, which is caught and gives false.
		/// </summary>
		public static bool RunAtWindowsStartup_get (string KeyName, Regex RunValue) {
			bool ret = false;
			// Reads the machine-wide Run key.
			RegistryKey registryKey = Registry.LocalMachine.OpenSubKey (RunAtWindowsStartupSubKeyName);
			try {
				string s = (string)registryKey.GetValue (KeyName);
				ret = s != null && RunValue.IsMatch (s);
			} catch (System.Exception) { }
			if (registryKey != null)
				registryKey.Close ();
			return ret;
		}
		/// <summary>
		/// Any existing value is removed first and, if val is true, rewritten, so the entry always
		/// ends up matching val.
		/// </summary>
		public static void RunAtWindowsStartup_set (string KeyName, string RunValue, bool val) {
			RegistryKey registryKey = null;
			try {
				registryKey = Registry.LocalMachine.OpenSubKey (RunAtWindowsStartupSubKeyName, true);
				// Without a Run key there is nowhere to record the choice.
				if (registryKey == null)
					return;
				// ArgumentException is expected when the value does not exist and is ignored
				// without logging.
				try { registryKey.DeleteValue (KeyName, true); } catch (System.Exception ex) { if (!(ex is System.ArgumentException)) DebugMessages.WriteException (ex); }
				if (val == true)
					registryKey.SetValue (KeyName, RunValue);
			} catch (System.Exception e) { DebugMessages.WriteException (e); }
			if (registryKey != null)
				registryKey.Close ();
		}
		#endregion Run@Startup

		#region Shell Verb / Hijack
		/// <summary>
		/// Creates or opens the subkey, sets its default value, flushes and always closes it.
		/// </summary>
		static void RegistryCreateSubKeyWithDefault (RegistryKey keyRoot, string subKey, Object DefaultValue) {
			RegistryKey keySubKey = null;
			try {
				keySubKey = keyRoot.CreateSubKey (subKey);
				keySubKey.SetValue (null, DefaultValue);
				keySubKey.Flush ();
			} finally {
				if (keySubKey != null) keySubKey.Close ();
			}
		}

		/// <summary>
		/// subkey like "htmlfile" or ".ics" 
		/// verb like "open" 
		/// command like @"C:\Progra~1\Microsoft Office\OFFICE11\OUTLOOK.EXE /select ""%1"""
		/// </summary>
		public static void ShellVerbHijack (string subKey, string verb, string command, string DdeCommand, string Application, string Topic) {
			// Opens or creates the class key and writes the verb beneath it; the key is closed
			// whether or not the write succeeds.
			RegistryKey keyClasses = null;
			try {
				keyClasses = Registry.ClassesRoot.CreateSubKey (subKey);
				ShellVerbHijack (keyClasses, verb, command, DdeCommand, Application, Topic);
			} finally {
				if (keyClasses != null) keyClasses.Close ();
			}
		}

		static void ShellVerbHijack (RegistryKey keyRoot, string verb, string command, string DdeCommand, string Application, string Topic) {
			// The old verb tree is deleted first so leftover ddeexec entries do not survive;
			// ArgumentException means it did not exist.
			string sVerb = "shell\\" + verb;
			try {
				keyRoot.DeleteSubKeyTree (sVerb);
			} catch (ArgumentException) { }

			RegistryCreateSubKeyWithDefault (keyRoot, sVerb + "\\command", command);
			// DDE entries are written only when the command, application and topic are all
			// non-empty.
			if (Stuff.StringHasData (Application) && Stuff.StringHasData (Topic) && Stuff.StringHasData (DdeCommand)) {
				RegistryCreateSubKeyWithDefault (keyRoot, sVerb + "\\ddeexec", DdeCommand);
				RegistryCreateSubKeyWithDefault (keyRoot, sVerb + "\\ddeexec\\Application", Application);
				RegistryCreateSubKeyWithDefault (keyRoot, sVerb + "\\ddeexec\\Topic", Topic);
			}
		}
		#endregion Shell Verb / Hijack
		#region URI Helper
		/// <summary>
		/// The empty "URL Protocol" value marks the key as a URL scheme; a DefaultIcon subkey is
		/// added only when an icon is given.
		/// </summary>
		public static void ShellProtocolHijack (string protocolScheme, string protocolDescription, string defaultIcon) {
			RegistryKey keyClasses = null;
			try {
				keyClasses = Registry.ClassesRoot.CreateSubKey (protocolScheme);
				keyClasses.SetValue (null, protocolDescription);
				keyClasses.SetValue (@"URL Protocol", "");
				keyClasses.Flush ();
				if (defaultIcon != null)
					RegistryCreateSubKeyWithDefault (Registry.ClassesRoot, protocolScheme + @"\DefaultIcon", defaultIcon);
			} finally {
				if (keyClasses != null) keyClasses.Close ();
			}
		}
		#endregion URI Helper
		#endregion OS Helper

		/// <summary>
		/// Splits args in place: args keeps the plain arguments, and those starting with initial
		/// are returned. Example: {"-v", "file", "-q"} with '-' returns {"-v", "-q"} and leaves
		/// {"file"}. Every argument must be non-empty.
		/// </summary>
		public static string[] ArgsSwitches (ref string[] args, char initial) {
			ArrayList al = new ArrayList (args.Length);
			ArrayList aln = new ArrayList (args.Length);
			for (int i = 0; i < args.Length; i++) {
				if (args[i][0] == initial)
					aln.Add (args[i]);
				else
					al.Add (args[i]);
			}
			args = (string[])al.ToArray (typeof (string));
			return (string[])aln.ToArray (typeof (string));
		}

		/// <summary>
		/// The type must match exactly; subclasses do not count.
		/// </summary>
		public static object FindTypeInCollection (System.Type t, System.Collections.ICollection col, object MissingValue) {
			foreach (object o in col)
				if (o.GetType () == t)
					return o;
			return MissingValue;
		}


		/// <summary>
		/// Pairs with XmlTWClose, which needs this MemoryStream behind the writer to recover the
		/// text.
		/// </summary>
		public static System.Xml.XmlTextWriter XmlTWCreate () {
			System.IO.MemoryStream mem = new System.IO.MemoryStream ();
			System.Xml.XmlTextWriter tw = new System.Xml.XmlTextWriter (mem, Encoding.ASCII);
			tw.Formatting = System.Xml.Formatting.None;
			return tw;
		}

		/// <summary>
		/// Flushes, rewinds and reads the buffered XML as ASCII, then closes the writer and clears
		/// the caller's reference. Read errors are logged and give null.
		/// </summary>
		public static string XmlTWClose (ref System.Xml.XmlTextWriter tw) {
			string s = null;
			if (tw != null) {
				try {
					tw.Flush ();
					System.IO.MemoryStream mem = (System.IO.MemoryStream)tw.BaseStream;
					mem.Seek (0, SeekOrigin.Begin);
					s = StringFromStream (mem, Encoding.ASCII);
				} catch (Exception e) {
					DebugMessages.WriteException (e);
				}
				tw.Close ();
				tw = null;
			}
			return s;
		}

		/// <summary>
		/// Covers the eight signed and unsigned integer types; char is not included.
		/// </summary>
		public static bool IsTypeNumberWhole (Type t) {
			return typeof (Int16) == t || typeof (Int32) == t || typeof (Int64) == t ||
				typeof (UInt16) == t || typeof (UInt32) == t || typeof (UInt64) == t ||
				typeof (Byte) == t || typeof (SByte) == t;
		}
		public static bool IsTypeNumberReal (Type t) {
			return typeof (double) == t || typeof (decimal) == t || typeof (float) == t;
		}
		public static bool IsTypeNumber (Type t) {
			return IsTypeNumberWhole (t) || IsTypeNumberReal (t);
		}
		/// <summary>
		/// Unknown types leave both limits at zero.
		/// </summary>
		public static void NumericMaxMin (System.Type t, out decimal Max, out decimal Min) {
			Max = Min = new decimal (0);
			if (typeof (short) == t) {
				Max = new decimal (Int16.MaxValue);
				Min = new decimal (Int16.MinValue);
			} else if (typeof (int) == t) {
				Max = new decimal (Int32.MaxValue);
				Min = new decimal (Int32.MinValue);
			} else if (typeof (long) == t) {
				Max = new decimal (Int64.MaxValue);
				Min = new decimal (Int64.MinValue);
			} else if (typeof (ushort) == t) {
				Max = new decimal (UInt16.MaxValue);
				Min = new decimal (UInt16.MinValue); ;
			} else if (typeof (uint) == t) {
				Max = new decimal (UInt32.MaxValue);
				Min = new decimal (UInt32.MinValue);
			} else if (typeof (ulong) == t) {
				// Low and mid words all ones with a zero high word make 2^64 - 1, the UInt64
				// maximum.
				Max = new decimal (-1, -1, 0, false, 0);
				Min = new decimal (UInt64.MinValue);
			} else if (typeof (byte) == t) {
				Max = new decimal (255);
				Min = new decimal (0);
			} else if (typeof (sbyte) == t) {
				Max = new decimal (127);
				Min = new decimal (-128);
			} else if (typeof (float) == t) {
				// Float and double limits lie outside the decimal range, so the decimal limits
				// are used for these types.
				Max = Decimal.MaxValue;
				Min = Decimal.MinValue;
			} else if (typeof (double) == t) {
				Max = Decimal.MaxValue;
				Min = Decimal.MinValue;
			} else if (typeof (decimal) == t) {
				// All three words set to ones give plus or minus 2^96 - 1, the full decimal range.
				Max = new decimal (-1, -1, -1, false, 0);
				Min = new decimal (-1, -1, -1, true, 0);
			}

		}

		#region Mail
		/// <summary>
		/// Copies the address, subject and body fields as they are. Each attachment's Name is the
		/// full path stored in the MailAttachment, not just the file name.
		/// </summary>
		public static com.callelix.www.Message MailMessage2Message (MailMessage mm) {
			com.callelix.www.Message msg = new com.callelix.www.Message ();
			msg.Bcc = mm.Bcc;
			msg.Body = mm.Body;
			msg.Cc = mm.Cc;
			msg.From = mm.From;
			msg.Subject = mm.Subject;
			msg.To = mm.To;
			if (Stuff.ArrayHasData (mm.Attachments)) {
				msg.Attachments = new com.callelix.www.Attachment[mm.Attachments.Count];
				for (int i = 0; i < mm.Attachments.Count; i++) {
					MailAttachment ma = (MailAttachment)mm.Attachments[i];
					com.callelix.www.Attachment a = new com.callelix.www.Attachment ();
					// Reads each attachment from disk in full; the file stream is closed once
					// read.
					using (Stream st = File.OpenRead (ma.Filename))
						a.Data = Stuff.Stream2Buf (st);
					a.Name = ma.Filename;
					msg.Attachments[i] = a;
				}
			}
			return msg;
		}
		#endregion
		/// <summary>
		/// Group 1 covers any text before the XML declaration, the declaration itself and the
		/// whitespace after it.
		/// </summary>
		static Regex rXMLKillJunkA = new Regex (@"([^<]*<\?xml\s[^?>]*\?>\s*)", RegexOptions.Compiled);
		static Regex rXMLKillJunkB = new Regex (@"[^<]*<[^>]+(\sxmlns:xsd=""[^""]+"")", RegexOptions.Compiled);
		static Regex rXMLKillJunkC = new Regex (@"[^<]*<[^>]+(\sxmlns:xsi=""[^""]+"")", RegexOptions.Compiled);
		/// <summary>
		/// Removes the XML declaration and the xmlns:xsd and xmlns:xsi attributes, one match each,
		/// since RegexGroupReplacements uses only the first match. Example: "&lt;?xml
		/// version=\"1.0\"?&gt;\n&lt;Root xmlns:xsd=\"u\"&gt;" becomes "&lt;Root&gt;".
		/// </summary>
		public static string XMLKillJunk (string sXML) {
			sXML = Stuff.RegexGroupReplacements (sXML, rXMLKillJunkA, new string[1] { "" });
			sXML = Stuff.RegexGroupReplacements (sXML, rXMLKillJunkB, new string[1] { "" });
			sXML = Stuff.RegexGroupReplacements (sXML, rXMLKillJunkC, new string[1] { "" });
			return sXML;
		}

		public static CultureInfo cultureUS = CultureInfo.CreateSpecificCulture ("en-US");
		/// <summary>
		/// Shared Random seeded from the tick count; ShuffleList uses it when no generator is
		/// passed.
		/// </summary>
		public static System.Random random = new Random (System.Environment.TickCount);
	}
}
