using System;
using System.Collections;
using System.Xml.Serialization;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	/// <summary>
	/// Flags for one client vendor, read from one row of the vendor database.
	/// </summary>
	public class Vendor 
	{
		public readonly string				Name;
		public readonly string				NameLower;
		public readonly string				VendorCode;
		public readonly bool				Banned;
		public readonly bool				DropQueryHits;
		public readonly bool				OldStyleUrls;

		public class Vs
		{
			public static readonly Vendor Unknown = new Vendor(null);

			/// <summary>
			/// Values used when a row or field is missing.
			/// </summary>
			public class NotPresent // Defaults!
			{
				public static bool		DropQueryHits	= false;
				public static bool		Banned			= false;
				public static bool		OldStyleUrls	= true;
			}
		}

		/// <summary>
		/// A null row builds the placeholder vendor with an empty name and code "????".
		/// </summary>
		public Vendor(VendorDatabase.VendorRow r)
		{
			Name			= (null == r || r.IsNameNull())				? String.Empty    : r.Name;
			// Stored in lower case once so user agent matching does not lower it on every call.
			NameLower		= Name.ToLower();
			VendorCode		= (null == r || r.IsVendorCodeNull())		? "????" : r.VendorCode;
			Banned			= (null == r || r.IsBannedNull())			? Vs.NotPresent.Banned			: r.Banned;
			DropQueryHits	= (null == r || r.IsDropQueryHitsNull())	? Vs.NotPresent.DropQueryHits	: r.DropQueryHits;
			OldStyleUrls	= (null == r || r.IsOldStyleUrlsNull())		? Vs.NotPresent.OldStyleUrls	: r.OldStyleUrls;
		}
	}// class Vendor

	public class VendorList
	{
		///<summary>
		/// scans the vendorlist loaded from the disk and returns what it thinks
		/// is the real user agent.
		/// This has to be unique in the list to work, i.e. there can't be two vendors
		/// both named FooBar.
		///</summary>
		public string UserAgentFromVendorCode(string VendorCode)
		{
			string s = null;

			Vendor v = FindByCode(VendorCode);

			// Compared by reference with the shared Unknown instance.
			if (v != Vendor.Vs.Unknown)
				s = v.Name;
			else
				s = VendorCode;
	
			return s;
		}

		///<summary>
		/// returns a raw vendor class for a given vendor code, if not found returns
		/// a reference to the Vendor.Vs.Unknown instance of the Vendor class.
		///</summary>
		public Vendor FindByCode(string VendorCode)
		{
			// An empty or missing code never reaches the table.
			if (Stuff.StringHasNoData(VendorCode))
				return Vendor.Vs.Unknown;

			return (Vendor) Stuff.HashTableFind(htByCode, VendorCode, Vendor.Vs.Unknown);
		}

		///<summary>
		/// given a user agent, this method returns the vendor for it.
		/// I.e. give it "foo-bar/2.3" we return a class whose NameLower is found in it
		/// (The vendors are loaded from disk initially)
		///</summary>
		public Vendor FindByUserAgent(string UserAgent)
		{
			if (null != UserAgent)
			{
				UserAgent = UserAgent.ToLower();
				// Hashtable order is not fixed, so when several names occur in the agent, which
				// vendor wins can vary.
				foreach (Vendor v in htByCode.Values)
				{
					// The Unknown vendor has an empty name, which every string contains, so it
					// would match any agent if it were ever in the table.
					if (UserAgent.IndexOf(v.NameLower) > -1)
						return v; // found it!
				}
			}
			return Vendor.Vs.Unknown; // we can't place it
		}

		///<summary>
		/// given the user agent, this does a vendor lookup and if found, returns 
		/// the banned flag for that vendor
		///</summary>
		public bool IsBanned(string UserAgent)
		{
			Vendor v = FindByUserAgent(UserAgent);

			// An agent that matches no vendor uses the default Banned value, which is false.
			return v.Banned;
		}

		public void Load()
		{
			VendorDatabase vdb = new VendorDatabase();

			// The list comes from a bundled resource or a file named VendorDatabase.xml.
			vdb.ReadXml(Stuff.ResourceObjectOrFile2Filename(ServentBase.rGeneral, "VendorDatabase.xml"));

			// The table is cleared before rows are added, so Load replaces the list and does not
			// merge into it.
			htByCode.Clear();
			foreach (VendorDatabase.VendorRow r in vdb.Vendor.Rows)
			{
				Vendor v = new Vendor(r);

				// Keyed by vendor code, so rows with no code all share the key "????".
				Stuff.HashTableAdd(htByCode, v.VendorCode, v);
			}
		}

		public Hashtable					htByCode	= new Hashtable();
	}//class VendorList
}
