using System;
using System.Collections;
using System.Net;

namespace QUANEVIK.ZALDETOR
{
	public class Comparers
    {
		// --------------------------------------------
		// Compares Strings, optionally case sensitive
		// --------------------------------------------
		public static int CompareStrings( string FileName1 , string FileName2 , bool CaseSensitive )
		{
			// Ordinal comparison is not used; CompareTo follows the current culture.
			if (CaseSensitive)
			{
				// This allows ordering like C1 , C2 , C3
				return FileName1.CompareTo(FileName2);
			}
				
			// This allows ordering like c1 , C2 , C3
			FileName1 = FileName1.ToLower();
			FileName2 = FileName2.ToLower();
			return FileName1.CompareTo(FileName2);
		}

        // --------------------------------------------
        /// <summary>
        /// A Number with friendly data attached
        /// </summary>
		public class NamedNum : IComparable
		{
			/// <summary>
			/// Shared zero value with an empty name for use as a placeholder.
			/// </summary>
			public static readonly NamedNum Empty0 = new NamedNum("",0);

            public long num;
            public object name;

            #region Constructor
            public NamedNum(object name, long num)
            {
				this.name = name;
				this.num = num;
            }
            #endregion
            #region Object
            public override string ToString()
            {
				return name.ToString();
            }

			#region IComparable Members
			/// <summary>
			/// Ordering uses only num, while equality also needs an equal name, so two items can
			/// sort as equal yet not be ==.
			/// </summary>
			public int CompareTo(object that)
			{
				return Stuff.Compare(num,((NamedNum) that).num);
			}
			#endregion

			public override int GetHashCode() { return num.GetHashCode(); }
			/// <summary>
			/// Two nulls are equal and a null equals nothing else; throws on a null name.
			/// </summary>
			public static bool operator ==(NamedNum x, NamedNum y) { return (object)x == null || (object)y == null ? (object)x == (object)y : x.num == y.num && x.name.Equals(y.name); }
			public static bool operator !=(NamedNum x, NamedNum y) { return !(x == y); }
			public override bool Equals(object that) { return that is NamedNum && this == (NamedNum) that; }

            #endregion
        }

		public class ProgressBar : NamedNum
		{
			public readonly double pct;
			/// <summary>
			/// Stores the fraction scaled by 1000 for sorting, for example 0.255 gives num 255 and
			/// the label "25.5%".
			/// </summary>
			public ProgressBar(double pct) : base(String.Format("{0:0.#%}",pct),(long) (pct * 1000)) 
			{ 
				this.pct = pct; 
			}
		}

		public struct HostStruct : IComparable
		{
			public readonly string Host, SortableHost;
			public readonly uint SortableAddress;
			public readonly int Port;

			public HostStruct(string Host)
			{
				this.Host = Host;
				this.SortableHost = Host.ToLower();
				// Names that are not parsed as IP addresses keep UInt32.MaxValue, so they sort
				// after every numeric address.
				this.SortableAddress = UInt32.MaxValue;

				string part1, part2;
				Stuff.StringSides(Host,":",true,out part1,out part2);
				Port = Stuff.ParseInt32(part2,0);
				// Only strings starting with a digit are tried as IPs; parse failures fall back
				// silently to name order.
				if ( Char.IsDigit(Host[0]) )
				{
					try
					{
						IPAddress ipa = IPAddress.Parse(part1);
						this.SortableAddress = (uint) Raw.SwapEndianInt32((int) ipa.Address);
					}
					catch(Exception)
					{
					}
				}
			}

			public override string ToString() { return Host; }

			#region IComparable Members

			public int CompareTo(object obj)
			{
				// Given another HostStruct or a string, do the compare and return the usual crud
				if (null == obj) return 1;
				if (! (obj is HostStruct) ) throw new ArgumentException("CompareTo expects null or another HostStruct");
				HostStruct that = (HostStruct) obj;

				int rc = 0;
				if (SortableAddress < that.SortableAddress) rc = -1;
				else if (SortableAddress > that.SortableAddress) rc = +1;
				else rc = SortableHost.CompareTo(that.SortableHost);
				if (rc != 0) return rc;
				// Subtraction is used as the result for ports; ports in the 0 to 65535 range
				// cannot overflow it.
				return Port - that.Port;
			}

			public override int GetHashCode() { return Host.GetHashCode(); }
			/// <summary>
			/// Equality uses the original Host text with its case, unlike ordering, which uses the
			/// lower-cased copy.
			/// </summary>
			public static bool operator ==(HostStruct x, HostStruct y) { return x.Host == y.Host; }
			public static bool operator !=(HostStruct x, HostStruct y) { return !(x == y); }
			public override bool Equals(object that) { return that is HostStruct && this == (HostStruct) that; }

			#endregion
		}

        #region Comparers
		// --------------------------------------------
		/// <summary>
		/// Compares Strings
		/// </summary>
		public class ComparerString : IComparer
		{
			static IComparer s_c;
			/// <summary>
			/// The instance is created lazily with no lock; concurrent first calls may create more
			/// than one, which is harmless because it is stateless.
			/// </summary>
			public static IComparer Comparer()
			{
				if ( s_c == null ) s_c = new ComparerString();
				return s_c;
			}

			public ComparerString() {}

			public int Compare(object o1 , object o2)
			{
				string s1 = (string) o1;
				string s2 = (string) o2;
				return s1.CompareTo(s2);
			}
        }

		// --------------------------------------------
		/// <summary>
		/// Compares Hashtable DictionaryEntries
		/// where the KEY is an object supporting the
		/// IComparable interface
		/// </summary>
		public class ComparerDictionaryEntryComparableKey : IComparer
		{
			static IComparer s_c;
			public static IComparer Comparer()
			{
				if ( s_c == null ) s_c = new ComparerDictionaryEntryComparableKey();
				return s_c;
			}

			public ComparerDictionaryEntryComparableKey() {}

			public int Compare(object o1 , object o2)
			{
				if ( !(o1 is DictionaryEntry) || !(o2 is DictionaryEntry) )
					throw new ArgumentException("Incorrect types given to ComparerDictionaryEntry.Compare");
				DictionaryEntry e1 = (DictionaryEntry) o1;
				DictionaryEntry e2 = (DictionaryEntry) o2;
				// Only the keys are compared; the first key must implement IComparable.
				return ((IComparable) e1.Key).CompareTo(e2.Key);
			}
		}

		// --------------------------------------------
		/// <summary>
		/// Compares Host and Hostname Strings
		/// </summary>
		public class ComparerHosts : IComparer
		{
			static IComparer s_c;
			public static IComparer Comparer()
			{
				if ( s_c == null ) s_c = new ComparerHosts();
				return s_c;
			}

			public ComparerHosts() {}

			// Given two strings or hostnamestructs, compare them
			public int Compare( object o1 , object o2 )
			{
				if ( null == o1 && null == o2) return 0;

				// Nulls sort first.
				if ( null == o1 ) return -1;
				if ( null == o2 ) return +1;

				// Strings are parsed into a HostStruct on every comparison.
				HostStruct h1 = o1 is HostStruct ? (HostStruct) o1 : new HostStruct(o1.ToString());
				HostStruct h2 = o2 is HostStruct ? (HostStruct) o2 : new HostStruct(o2.ToString());
				return h1.CompareTo(h2);
			}
		}

		// --------------------------------------------
		/// <summary>
		/// Compares a couple of endpoints
		/// </summary>
		public class ComparerIpEndpoint : IComparer
		{
			static IComparer s_c;
			public static IComparer Comparer()
			{
				if ( s_c == null ) s_c = new ComparerIpEndpoint();
				return s_c;
			}

			public ComparerIpEndpoint() {}

			public int Compare( object o1 , object o2 )
			{
				if ( null == o1 && null == o2) return 0;
				if ( null == o1 ) return -1;
				if ( null == o2 ) return +1;

				IPEndPoint p1 = (IPEndPoint) o1;
				IPEndPoint p2 = (IPEndPoint) o2;
				// Compares the numeric Address value, converted from network byte order to
				// host order so the first octet is most significant, and applies only to IPv4.
				uint a1 = (uint) IPAddress.NetworkToHostOrder((int) p1.Address.Address);
				uint a2 = (uint) IPAddress.NetworkToHostOrder((int) p2.Address.Address);
				int rc = a1.CompareTo(a2);
				if ( rc == 0 ) rc = p1.Port - p2.Port;
				return rc;
			}
		}

		// --------------------------------------------
		/// <summary>
		/// Numeric Comparer for things like
		/// int short, long, etc
		/// Handles boxed and unboxed
		/// </summary>

		public class ComparerNum : IComparer
		{
			static IComparer s_c;
			public static IComparer Comparer()
			{
				if ( s_c == null ) s_c = new ComparerNum();
				return s_c;
			}

			public ComparerNum() {}

			public int Compare(object o1 , object o2)
			{
				// Accepts any IConvertible, including boxed numbers and numeric strings; values
				// that do not convert throw.
				long l1 = Convert.ToInt64(o1);
				long l2 = Convert.ToInt64(o2);
				return l1.CompareTo(l2);
			}
		}

		// --------------------------------------------
		/// <summary>
		/// See ComparerNum.. Index must be a string number.
		/// </summary>
		public class ComparerNumFromString : IComparer
		{
			static IComparer s_c;
			public static IComparer Comparer()
			{
				if ( s_c == null ) s_c = new ComparerNumFromString();
				return s_c;
			}

			public ComparerNumFromString() {}

			public int Compare(object o1 , object o2)
			{
				// Each string is parsed on every comparison; text that is not a number throws
				// FormatException.
				long l1 = Convert.ToInt64((string) o1);
				long l2 = Convert.ToInt64((string) o2);
				return l1.CompareTo(l2);
			}
		}

		// --------------------------------------------
		/// <summary>
		/// See ComparerNum.. Index must be a string datetime
		/// </summary>
		public class ComparerDateTimeFromString : IComparer
		{
			static IComparer s_c;
			public static IComparer Comparer()
			{
				if ( s_c == null ) s_c = new ComparerDateTimeFromString();
				return s_c;
			}
			public ComparerDateTimeFromString() {}
			public int Compare(object o1 , object o2)
			{
				// Parsing uses the current culture's date format.
				DateTime l1 = Convert.ToDateTime((string) o1);
				DateTime l2 = Convert.ToDateTime((string) o2);
				return l1.CompareTo(l2);
			}
		}

		// --------------------------------------------
		/// <summary>
		/// Quick and Dirty Compare on Lengths of Strings
		/// </summary>
		public class ComparerStringLen : IComparer
		{
			private readonly int Factor;
			public ComparerStringLen(bool Asc) { Factor = Asc ? +1 : -1; }

			public int Compare(object o1 , object o2)
			{
				string s1 = (string) o1;
				string s2 = (string) o2;
				// Only lengths matter, so strings of equal length compare equal; Factor flips the
				// order for descending.
				return Factor * (s1.Length - s2.Length);
			}
		}

		// --------------------------------------------
		/// <summary>
		/// Compares the length of arrays, 
		/// then the contents
		/// </summary>
		public class ComparerArray : IComparer
		{
            public ComparerArray()
                : this(-1)
            { }

            private int ArrLen = -1;

            public ComparerArray( int ArrLen )
            {
                this.ArrLen = ArrLen;
            }
			public int Compare(object o1 , object o2)
			{
				Array a1 = (Array) o1;
				Array a2 = (Array) o2;
				int v = 0;
                // With a fixed ArrLen the lengths are not compared, only the first ArrLen
                // elements, and both arrays must have at least that many.
                if (-1 == ArrLen)
                {
                    v = a1.Length - a2.Length;
                }
				if ( v == 0 )
				{
                    int arrLen = -1 == ArrLen ? a1.Length : ArrLen;
                    for (int i = 0; i < arrLen && v == 0 ; i++)
                    {
						// Elements must convert to Int32; the first differing pair decides the
						// order.
						v = Convert.ToInt32(a1.GetValue(i)) - Convert.ToInt32(a2.GetValue( i ));
					}
				}
				return v;
			}
		}

		// --------------------------------------------
		/// <summary>
		/// The delegate based comparer 
		/// (dead slow, but useful in pinch)
		/// to simply put in a method that accepts
		/// 2 object and returns an int as the comparer
		/// </summary>
		public class Comparer : IComparer
		{
			public delegate int CompareCB(object o1 , object o2);
			CompareCB cb;
			public Comparer(CompareCB cb)
			{
				this.cb = cb;
			}
			public int Compare(object o1 , object o2)
			{
				// Every comparison goes through a delegate invocation.
				return cb(o1,o2);
			}
		}
        #endregion

    }
}
