/*
 * Decides whether incoming query-hit packets, and the individual results inside them, belong to
 * one search, and registers that search with a QueryFilterList. QueryFilterList.NewQueryHit first
 * calls the packet-level IsMatch, which checks pause state, banned and non-routable addresses,
 * ports, the push flag and the vendor. For each result it then calls the result-level IsMatch,
 * which checks size, MIME type, extension, the exclusion regex, descriptor ID, keywords and URN.
 * Descriptor IDs given to WatchDescriptorID are kept per filter and merged by the list into one
 * table that decides which packets are examined at all. Setting Pause adds the filter to the list
 * or removes it, and every counter goes to the list's shared Stats.
 */
using System;
using System.Collections;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

using jbt=QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	public class QueryFilter
	{
		/// <summary>
		/// Fills the shared non-routable mask once for all filters from the library's list of
		/// non-routable ranges; the firewall and NAT checks in the packet-level IsMatch read it.
		/// </summary>
		static QueryFilter()
		{
			QueryFilter.Vs.amNonRouteable = new jbt.AddressMask();
			QueryFilter.Vs.amNonRouteable.Masks.AddRange(jbt.AddressMask.NonRouteable);
		}

		public class Vs
		{
			public static jbt.AddressMask amNonRouteable;
			/// <summary>
			/// Forwards to QueryFilterList.Vs.stats, so counters from both classes land in one
			/// Stats object.
			/// </summary>
			public static jbt.Stats stats
			{
				get
				{
					return QueryFilterList.Vs.stats;
				}
			}
		}

		public readonly string		CriteriaLower;
		
		/// <summary>
		/// Pausing removes the filter from the list's table entirely and unpausing adds it back,
		/// which rebuilds the active set; the packet-level IsMatch also returns false while paused.
		/// </summary>
		public bool					Pause
		{
			get
			{
				return Pause_p;
			}
			set
			{
				Pause_p = value;
				if(value)
				{
					qfl.Remove(this);
				}
				else
				{
					qfl.Add(this);
				}
			}
		}
		public jbt.SimpleEvent eventHit = new jbt.SimpleEvent();
		/// <summary>
		/// Starts true, so the constructor's Add registers the filter without building it into the
		/// active cache until Pause is set to false.
		/// </summary>
		private			bool					Pause_p				= true;

		public jbt.AddressMask	amBanned;

		/// <summary>
		/// Setting this rebuilds both the regex string and the Regex; rMimeFilter stays null until
		/// the setter first runs, and while it is null the MIME check in the result-level IsMatch
		/// is skipped.
		/// </summary>
		public string MimeExpressions
		{
			get
			{
				return MimeExpressions_p;
			}
			set
			{
				MimeExpressions_p = value;
				MimeFilter = jbt.Stuff.RegexCommon.MimeExpression2RegexString(value);
				rMimeFilter = jbt.Stuff.RegexCommon.MimeExpression2Regex(value);
			}
		}

		public string MimeFilter			= "";
		private string MimeExpressions_p		= "*/*";
		private Regex rMimeFilter			= null;

		public string MimeExpressionsFriendlyName = "";

		/// <summary>
		/// Falls back to a generated name whenever none has been set, so the name follows later
		/// changes to the size and type settings.
		/// </summary>
		public string FriendlyName
		{
			get
			{
				if(jbt.Stuff.StringHasNoData(FriendlyName_p))
				{
					return FriendlyNameGenerate();
				}
				return FriendlyName_p;
			}
			set
			{
				FriendlyName_p = value;
			}
		}
		
		public string FriendlyNameGenerate()
		{
			string s = jbt.Stuff.RegexCommon.FileNameFriendly.Replace(q.Criteria, "_");

			if(FilterFileSize)
			{
				if(FileSizeMax == FileSizeMin)
				{
					s += string.Format(" AND Size={0}", FileSizeMin);
				}
				else
				{
					if(FileSizeMin > 0)
					{
						s += string.Format(" AND MinSize>={0}", FileSizeMin);
					}
					if(FileSizeMax < long.MaxValue)
					{
						s += string.Format(" AND MaxSize<={0}", FileSizeMax);
					}
				}
			}

			if(jbt.Stuff.StringHasData(MimeExpressionsFriendlyName) && MimeExpressions != "*/*")
			{
				s += string.Format(" AND FileType={0}", MimeExpressionsFriendlyName);
			}
			return s;
		}

		private string			FriendlyName_p		= null;

		/// <summary>Hits found by searching this query on the P2P network.</summary>
		public int Hits = 0;

		public readonly int	tcCreated	= Environment.TickCount;

		// inclusion stuff
		public bool			BehindFirewall					= false;
		/// <summary>
		/// Works as an exclusion: a file name it matches is rejected and counted under "Adult
		/// Filter".
		/// </summary>
		public Regex RegexFilter							= null;
		
		public bool			IgnoreFirewall2FirewallHits			= true;
		public bool			IgnoreFirewall2NonRouteableHits		= true;
		public bool			IgnoreSuspiciousPorts				= true;

		public bool			IgnoreNonRouteableNonPushHits		= false;
		/// <summary>
		/// When set, a result from a packet whose descriptor ID this filter watches skips the
		/// keyword and URN checks; native XML queries get the same shortcut.
		/// </summary>
		public bool			AcceptAllHitsWithOurDescriptorID	= false;

		public bool			RewriteNonRouteableNonPushHits		= true;

		public long			FileSizeMin						= 0;
		public long			FileSizeMax						= long.MaxValue;
		public bool			FilterFileSize					= false;

		public jbt.ExtensionFilter	efInclusion = null;
		public bool					UseExtensionInclusionFilter = false;

		// cache of incoming DescriptorIDs expected to match this QueryFilter
		protected readonly QueryFilterList qfl;
		/// <summary>
		/// Synchronized because WatchDescriptorID writes it while UpdateCache may be merging it
		/// into the list's table.
		/// </summary>
		internal Hashtable htDescriptorIDs = Hashtable.Synchronized(DescriptorId.CreateHashtable());
		internal int tcLastWatch = Environment.TickCount;

		public readonly Query q;

		/// <summary>
		/// Registers with the list at once, but because the filter starts paused it joins the
		/// active set only after Pause is set to false.
		/// </summary>
		public QueryFilter(QueryFilterList qfl, Query q)
		{
			this.q = q;
			this.qfl = qfl;
			this.CriteriaLower = q.Criteria.ToLower();

			this.qfl.Add(this);
		}

		/// <summary>
		/// Setting Pause already removes the filter; the second Remove rebuilds the cache once
		/// more.
		/// </summary>
		public void Cancel()
		{
			Pause = true;
			qfl.Remove(this);
		}

		public void ResearchComing()
		{
			// Restamps the same timestamp that WatchDescriptorID sets when it records a new ID.
			tcLastWatch = Environment.TickCount;
		}

		// note, we haven't seen this response just yet
		// but when we do, we want to watch it!
		public void WatchDescriptorID(byte[] DescriptorIDBasePtr)
		{
			byte[] DescriptorIDLocal = jbt.Raw.Xerox(DescriptorIDBasePtr, 0, 16);
			// Only when HashTableAdd returns true is the list's merged table rebuilt, so that
			// NewQueryHit starts picking up packets with this ID; DescriptorIDLast and tcLastWatch
			// change in the same case.
			if(jbt.Stuff.HashTableAdd(htDescriptorIDs, DescriptorIDLocal, true))
			{
				qfl.UpdateCache();
				DescriptorIDLast = DescriptorIDLocal;
				tcLastWatch = Environment.TickCount;
			}
		}

		internal byte[] DescriptorIDLast = null;

		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("<QueryFilter");
			sb.AppendFormat(" Pause=\"{0}\"", Pause);
			sb.AppendFormat(" FilterFileSize=\"{0}\"", FilterFileSize);
			sb.AppendFormat(" FileSizeMin=\"{0}\"", FileSizeMin);
			sb.AppendFormat(" FileSizeMax=\"{0}\"", FileSizeMax);
			sb.Append(">");
			sb.Append(jbt.Format.Indent(q.ToString()));
			sb.Append("\n");
			if(htDescriptorIDs.Count > 0)
			{
				sb.Append("\n\t<DescriptorIDs>");
				sb.Append(jbt.Format.Indent(jbt.Format.Dictionary(htDescriptorIDs)));
				sb.Append("\n\t</DescriptorIDs>");
			}
			sb.Append("\n</QueryFilter>");
			return sb.ToString();
		}

		/// <summary>
		/// Checks run in a fixed order and any failing one returns false at once; a result passes
		/// only if every enabled test passes.
		/// </summary>
		public bool IsMatch(DescriptorHeader dh, QueryHit.Result res)
		{
			QueryFilter.Vs.stats.Increment("Result::IsMatch tests", 1);

			if(FilterFileSize)
			{
				// With size filtering on, a size below 1 is rejected even when FileSizeMin is 0.
				if((res.FileSize < FileSizeMin) || (res.FileSize > FileSizeMax) || (res.FileSize < 1))
				{
					return false;
				}
			}

			string s = null;
			if(this.rMimeFilter != null)
			{
				// The extension is computed once here and reused by the inclusion filter below.
				s = LowerExtension(res.FileName);
				if(s == null)
				{
					return false;
				}
				// The MIME pattern is matched against the content type derived from the file
				// extension, not against anything carried in the packet.
				string c = jbt.ContentTypeStuff.ContentTypeFromExtension(s);
				if(!rMimeFilter.IsMatch(c))
				{
					return false;
				}
			}

			if(UseExtensionInclusionFilter && (efInclusion != null))
			{
				if(s == null)
				{
					s = LowerExtension(res.FileName);
					if(s == null)
					{
						return false;
					}
				}
				if(!efInclusion.IsMatch(s))
				{
					QueryFilter.Vs.stats.Increment("Extension Filter", 1);
					return false;
				}
			}

			if((this.RegexFilter != null) && (this.RegexFilter.IsMatch(res.FileName)))
			{
				QueryFilter.Vs.stats.Increment("Adult Filter", 1);
				return false;
			}

			// A watched descriptor ID does not accept a result by itself; unless one of the two
			// flags holds, the keyword and URN checks still apply.
			if(htDescriptorIDs.ContainsKey(dh.DescriptorIDBasePtr))
			{
				if(this.AcceptAllHitsWithOurDescriptorID || q.IsNativeXmlQuery)
				{
					return true;
				}
			}

			string test = res.KeywordsString.ToLower();
			// Every keyword must occur somewhere in the lowercased keyword string, in any order;
			// an empty keyword list lets every result through.
			foreach(string k in q.Keywords) // all of them must match!
			{
				if(test.IndexOf(k) < 0)
				{
					return false;
				}
			}

			// A URN marked as a filter is skipped here; otherwise both URNs are compared by their
			// persisted string form, and a result with no URN fails.
			if((q.URN != null) && !q.URN.IsFilter)
			{
				// should have a match!!
				if(res.URN == null)
				{
					// no urn, no match!
					return false;
				}
				string f = q.URN.Persist();
				string b = res.URN.Persist();
				if(f != b)
				{
					// URN's should match if present!
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// The lowercased extension of a result's file name, or null for a name that is missing or
		/// holds characters no path may hold.
		/// </summary>
		private static string LowerExtension(string FileName)
		{
			// Names with invalid path characters are rejected before Path.GetExtension, which
			// throws on them; a name with no extension yields an empty string, which still goes on
			// to the MIME and extension tests.
			if((FileName == null) || (FileName.IndexOfAny(Path.GetInvalidPathChars()) >= 0))
			{
				return null;
			}
			return Path.GetExtension(FileName).ToLower();
		}

		public bool IsMatch(DescriptorHeader dh, QueryHit qh)
		{
			QueryFilter.Vs.stats.Increment("Header::IsMatch tests", 1);

			if(Pause)
			{
				return false;
			}

			System.Net.IPAddress hit = qh.Addr;
			if(amBanned != null)
			{
				if(amBanned.IsHit(hit) != null)
				{
					QueryFilter.Vs.stats.Increment("Banned Mask", 1);
					return false;
				}
			}

			if(IgnoreFirewall2NonRouteableHits)
			{
				if(BehindFirewall)
				{
					if(QueryFilter.Vs.amNonRouteable.IsHit(hit) != null)
					{
						QueryFilter.Vs.stats.Increment("NonRouteable -> Firewall QueryHit Packets Ignored", 1);
						QueryFilter.Vs.stats.Increment("NonRouteable -> Firewall WASTE", qh.GetRawData().Length + 23);
						return false;
					}
				}
			}

			if(IgnoreSuspiciousPorts)
			{
				// Ports 1 through 1024 are rejected; port 0 passes this check.
				if(qh.Port <= 1024 && qh.Port > 0)
				{
					QueryFilter.Vs.stats.Increment("Suspicious Ports", 1);
					return false;
				}
			}

			// push == 1 means FW/NAT
			// push == 0 means UDP to non-firewalled
			// push == 2 means Not Set ... assume TCP to me
			try
			{
				QHDTrailer qt = qh.Trailer;
		
				// NAT Hack
				if(RewriteNonRouteableNonPushHits && (qt.OpenDataFlagPush != jbt.Ternary.True))
				{
					if(QueryFilter.Vs.amNonRouteable.IsHit(qh.AddrRaw) != null)
					{
						if(!(this.IgnoreFirewall2FirewallHits && this.BehindFirewall))
						{
							qt.OpenDataFlagPush = jbt.Ternary.True;
						}
					}
				}

				if(IgnoreNonRouteableNonPushHits && (qt.OpenDataFlagPush != jbt.Ternary.True))
				{
					if(QueryFilter.Vs.amNonRouteable.IsHit(qh.AddrRaw) != null)
					{
						QueryFilter.Vs.stats.Increment("NonRouteableNonPush -> Firewall QueryHit Packets Ignored", 1);
						QueryFilter.Vs.stats.Increment("NonRouteableNonPush -> Firewall WASTE", qh.GetRawData().Length + 23);
						return false;
					}
				}

				if(IgnoreFirewall2FirewallHits && (BehindFirewall && (qt.OpenDataFlagPush == jbt.Ternary.True)))
				{
					QueryFilter.Vs.stats.Increment("Firewall -> Firewall QueryHit Packets Ignored", 1);
					QueryFilter.Vs.stats.Increment("Firewall -> Firewall WASTE", qh.GetRawData().Length + 23);
					return false;
				}

				// A vendor lookup that returns null, or any failure while reading the trailer,
				// lands in the catch and rejects the packet.
				string vc = qh.Trailer.VendorCode;
				Vendor v = ServentBase.vendors.FindByCode(vc);
				if(v.DropQueryHits)
				{
					QueryFilter.Vs.stats.Increment(String.Format("QueryHit Dropped from bad UA={0}", vc), 1);
					return false;
				}
			}
			catch(Exception)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Bundles the filter, header, packet and accepted results; it is passed as the argument of
		/// eventHit.
		/// </summary>
		public class HitInfo
		{
			public QueryFilter f = null;
			public DescriptorHeader dh = null;
			public QueryHit qh = null;
			public ICollection results = null;

			public HitInfo(QueryFilter f, DescriptorHeader dh, QueryHit qh, ICollection results)
			{
				this.f = f;
				this.dh = dh;
				this.qh = qh;
				this.results = results;
			}
		}
	} // end class QueryFilter

} // end namespace QUANEVIK.Servent 
