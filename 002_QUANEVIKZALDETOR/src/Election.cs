/*
 * Counts votes and picks the leading ballot for each office. Each Ballot is counted in a Stats
 * tally; since Equals and GetHashCode use only Office and Name, ballots that differ only by
 * Candidate count as the same entry. ClosePolls sorts the tally by office then by count ascending
 * and walks it backward, so the first entry met for each office has its highest count.
 */
using System;
using System.Collections;

namespace QUANEVIK.ZALDETOR
{
	public class Election
	{
		private class BallotComparer : IComparer
		{
			/// <summary>
			/// Created on first use and then shared.
			/// </summary>
			static IComparer s_c;
			public static IComparer Comparer()
			{
				if(s_c ==null) s_c = new BallotComparer();
				return s_c;
			}
			public BallotComparer()
			{
			}
			/// <summary>
			/// Orders by office, then by vote count; which of two ballots tied on both ends up
			/// first is not fixed here.
			/// </summary>
			public int Compare(object o1, object o2)
			{
				DictionaryEntry de1 = (DictionaryEntry)o1;
				DictionaryEntry de2 = (DictionaryEntry)o2;
				Ballot b1 = (Ballot)de1.Key;
				Ballot b2 = (Ballot)de2.Key;
				int ret = b1.Office.CompareTo(b2.Office);
				if(ret==0)
				{
					Stats.Stat s1 = (Stats.Stat)de1.Value;
					Stats.Stat s2 = (Stats.Stat)de2.Value;
					ret = s1.Val.CompareTo(s2.Val);
				}
				return ret;
			}
		}


        public class Ballot
		{
			public readonly IComparable Office;
			public readonly object Name;
			public readonly object Candidate;

			public Ballot(IComparable Office, object Name, object Candidate)
			{
				this.Office = Office;
				this.Name = Name;
				this.Candidate = Candidate;
			}
			public override int GetHashCode()
			{
				return Office.GetHashCode() ^Name.GetHashCode();
			}
			public override bool Equals(object o)
			{
				Ballot ob = (Ballot)o;
				return Office.Equals(ob.Office) && this.Name.Equals(ob.Name);
			}
		}

		private readonly Stats stats =  new Stats();

		public void PunchChad(Ballot b)
		{
			stats.Increment(b);
		}

		/// <summary>
		/// Returns the ballot with the most votes for each office,
		/// in descending order of office
		/// </summary>
		public System.Collections.ICollection ClosePolls()
		{
			ArrayList al = new ArrayList();
			foreach(DictionaryEntry de in stats) al.Add(de);
			al.Sort(BallotComparer.Comparer());

			ArrayList ret = new ArrayList();
			Ballot last = null;
			// Example: (A,x,3), (A,y,5), (B,z,2) sort to that order; the backward walk takes z for
			// B and y for A, skips x, and returns [z, y].
			for(int i = al.Count-1;i>=0;i--)
			{
				DictionaryEntry de = (DictionaryEntry)al[i];
				Ballot b = (Ballot)de.Key;

				if(last ==null || ! last.Office.Equals(b.Office))
				{
					ret.Add(b);
					last = b;
				}
			}

			return ret;
		}
    

	}
}
