/*
 * Stores named fields in a Hashtable and adds helpers that work on any IFieldApplicator through
 * FieldGet, which reports whether a field exists. A comparer sorts records by one field, ascending
 * or descending. A filter tests one field with an inner IFilter and gives a fixed answer when the
 * field is missing. ApplyFilters keeps or drops each record depending on whether all of its
 * filters match.
 */
using System;
using System.Collections;
using System.Diagnostics; //debug
using System.Reflection; //binder flags
using System.Globalization; // cultureinfo
using System.Net; // ip address
using QUANEVIK.ZALDETOR.Filters;

namespace QUANEVIK.ZALDETOR
{
	#region ComparerIFieldApplicator
	public class ComparerIFieldApplicator : IComparer
	{
		public readonly string FieldName;
		public readonly bool Asc;
		protected int Factor;
		public ComparerIFieldApplicator(string FieldName, bool Asc)
		{
			this.FieldName = FieldName;
			this.Asc = Asc;
			// A factor of -1 flips the sign of Stuff.Compare, which reverses the sort for
			// descending order.
			Factor = Asc ? 1 : -1;
		}

		public int Compare(object o1, object o2)
		{
			if(!(o1 is IFieldApplicator) || !(o2 is IFieldApplicator))
			{
				throw new ArgumentException("Incorrect types given to ComparerIFieldApplicator.Compare");
			}
			IFieldApplicator ifa1 = (IFieldApplicator) o1;
			IFieldApplicator ifa2 = (IFieldApplicator) o2;

			object ov1=null;
			object ov2=null;
			// The bool result of FieldGet is ignored here; FieldApplicator sets a missing field to
			// null, and that null goes on to Stuff.Compare.
			ifa1.FieldGet(FieldName, out ov1);
			ifa2.FieldGet(FieldName, out ov2);

			return Stuff.Compare(ov1, ov2)*Factor;
		}
	}
	#endregion

	public class FieldApplicatorFilter : IFilter
	{
		public readonly string FieldName;
		public readonly IFilter Filter;
		public readonly bool FieldDoesntExistValue;
		public FieldApplicatorFilter(string FieldName, IFilter Filter, bool FieldDoesntExistValue)
		{
			this.FieldName = FieldName;
			this.FieldDoesntExistValue = FieldDoesntExistValue;
			this.Filter = Filter;
		}

		public virtual bool IsMatch(object Val, bool FieldExists)
		{
			if(!FieldExists)
			{
				// For a missing field the inner Filter is never called; the fixed
				// FieldDoesntExistValue is the answer.
				return FieldDoesntExistValue;
			}
			return Filter.IsMatch(Val);
		}

		public bool IsMatch(object Val)
		{
			// Val must be an IFieldApplicator, or this cast throws InvalidCastException.
			IFieldApplicator ifa = (IFieldApplicator) Val;
			object FieldVal;
			bool good = ifa.FieldGet(FieldName, out FieldVal);
			return IsMatch(FieldVal, good);
		}
	}

	[Serializable]
	public class FieldApplicator : IFieldApplicator
	{
		#region FilterHelpers
		private static readonly IFieldApplicator [] NoIfas = new IFieldApplicator[0];

		/// <summary>
		/// Apply Filters
		/// </summary>
		/// <param name="Items">Set of items</param>
		/// <param name="Filters">Filters, all must match to keep</param>
		/// <param name="KeepOnMatch">true to keep if filters match.  false to remove is filters match</param>
		/// <param name="KeepOnNoFilters">true to keep if filters don't exist(meaningless if KeepOnMatch is false)</param>
		/// <returns></returns>
		public static IFieldApplicator [] ApplyFilters(IFieldApplicator [] Items, IFilter [] Filters, bool KeepOnMatch, bool KeepOnNoFilters)
		{
			ArrayList FilteredItems=null;
			if(Stuff.ArrayHasData(Items))
			{
				if(Stuff.ArrayHasData(Filters))
				{
					FilteredItems = new ArrayList(Items.Length);
					foreach(IFieldApplicator ifa in Items)
					{
						bool AllMatch = true;
						foreach(IFilter f in Filters)
						{
							if(!f.IsMatch(ifa))
							{
								AllMatch = false;
								break;
							}
						}
						// XOR picks the outcome: with KeepOnMatch true an item is kept when all
						// filters match, with false it is kept when any filter fails. For example,
						// KeepOnMatch false and AllMatch true gives true ^ true = false, so the
						// item is dropped.
						if(AllMatch ^ !KeepOnMatch)
						{
							FilteredItems.Add(ifa);
						}
					}
				}
				else
				{
					// With no filters the caller's own array is returned as is, or the shared
					// empty array.
					if(!KeepOnNoFilters)
					{
						return NoIfas;
					}
					return Items;
				}
			}
			
			// Null or empty Items, and a run where nothing was kept, both end here with the shared
			// empty array.
			if(!Stuff.ArrayHasData(FilteredItems)) return NoIfas;

			return (IFieldApplicator[]) FilteredItems.ToArray(typeof(IFieldApplicator));
		}
		#endregion


		public Hashtable ht = new Hashtable();

		public FieldApplicator()
		{
		}

		public FieldApplicator(Hashtable ht)
		{
			// Only string keys are copied and any other key is dropped; the values are copied as
			// references.
			foreach(object o in ht.Keys)
			{
				if(o is string)
				{
					string s = (string) o;
					this.ht[s]=ht[o];
				}
			}
		}

		public FieldApplicator(FieldApplicator fa) : this(fa.ht)
		{
			
		}


		public FieldApplicator(IFieldApplicator ifa, string [] FieldNames)
		{
			// A null or empty name list means every field of the source is copied.
			if(!Stuff.ArrayHasData(FieldNames)) FieldNames = ifa.FieldNames;
			foreach(string fieldname in FieldNames)
			{
				object FieldVal;
				if(ifa.FieldGet(fieldname, out FieldVal))
				{
					Stuff.HashTableAdd(ht, fieldname, FieldVal);
				}
			}
		}

		public bool FieldGet(string FieldName, out object Val)
		{
			// Contains tells a field stored as null apart from a missing one: the first returns
			// true with a null Val.
			if(ht.Contains(FieldName))
			{
				Val = ht[FieldName];
				return true;
			}
			Val = null;
			return false;
		}

		public void FieldSet(string FieldName, object Val)
		{
			Stuff.HashTableSet(ht, FieldName, Val);
		}

		public string [] FieldNames
		{
			get
			{
				return Stuff.StringCollectionToStringArray(ht.Keys);
			}
		}
	}

}
