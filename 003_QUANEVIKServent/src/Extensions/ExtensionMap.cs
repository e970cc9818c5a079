using System;
using System.Collections;
using QUANEVIK.ZALDETOR;
using Stuff=QUANEVIK.ZALDETOR.Stuff;

namespace QUANEVIK.Servent.Extensions
{
	/// <summary>
	/// Maps network extension IDs to known IDs and their data factories.
	/// </summary>
	public class ExtensionMap
	{
		public class Item
		{
			public ExtensionID ID;
			public ExtensionDataBase.CreateProc Create;
			public Item(ExtensionID ID, ExtensionDataBase.CreateProc Create) { this.ID = ID; this.Create = Create; }
		}

		/// <summary>
		/// The table is keyed by ID byte arrays, using comparers that work on the array contents.
		/// </summary>
		public Hashtable htMap = new Hashtable(new HashCodes.ProviderArray(), new Comparers.ComparerArray());

		public void Add(Item i)
		{ Stuff.HashTableAdd(htMap, i.ID.ID, i); }

		/// <summary>If not found is returns "e". E.g. it's a idempotent function.</summary>
		public ExtensionID KnownIDfromNetID(ExtensionID e)
		{
			Item i = (Item)Stuff.HashTableFind(htMap, e.ID);
			if (i != null)
				return i.ID;
			// An unknown ID comes back unchanged, so the call is safe to repeat.
			return e;
		}

		/// <summary>Attempts to create a known extension from ID e and raw data boData.</summary>
		public IExtensionData Create(ExtensionID e, BufferOffset boData)
		{
			IExtensionData ed = null;
			try
			{
				Item i = (Item)Stuff.HashTableFind(htMap, e.ID);
				if (i != null && i.Create != null)
				{
					ed = i.Create(boData);
					// Data that fails validation is dropped, so null covers an unknown ID, a
					// factory error and invalid content alike.
					if (ed != null && !ed.Validate())
						ed = null;
				}
			}catch(Exception ex){ DebugMessages.WriteException(ex); }
			return ed;
		}
	}
}
