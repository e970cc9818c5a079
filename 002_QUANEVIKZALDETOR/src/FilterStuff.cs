using System.Collections;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.ZALDETOR
{
	#region Interfaces
	namespace Filters
	{
		public interface IFilter
		{
			bool IsMatch(object Test);
		}

		/// <summary>
		/// String overload lets callers with a string skip boxing through the object overload.
		/// </summary>
		public interface IFilterString : IFilter
		{
			bool IsMatch(string Test);
		}
	}
	#endregion

	namespace Filters
	{
		/// <summary>
		/// A string filter with a fixed answer: Always matches everything.
		/// </summary>
		public class AlwaysNeverString : IFilterString
		{
			public static readonly AlwaysNeverString Always = new AlwaysNeverString(true);

			private readonly bool result;
			private AlwaysNeverString(bool result)
			{
				this.result = result;
			}

			public bool IsMatch(string Test) { return result; }
			public bool IsMatch(object Test) { return result; }
		}

		/// <summary>
		/// A filter from a pattern typed as for a search engine: every blank-separated word must
		/// occur in the text, in any order; "a quoted phrase" must occur as written; a word or
		/// phrase led by '-' must not occur; in a word, * stands for any run of characters and ?
		/// for one character.
		/// </summary>
		public class SearchEngine : IFilterString
		{
			private static readonly Regex rTerm = new Regex("(-?)(?:\"([^\"]*)\"?|(\\S+))");
			private readonly ArrayList must = new ArrayList();
			private readonly ArrayList mustNot = new ArrayList();

			public SearchEngine(string Pattern, bool CaseSensitive)
			{
				RegexOptions ro = CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
				foreach (Match m in rTerm.Matches(Pattern))
				{
					string term = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
					if (term.Length == 0)
						continue;
					Regex r = new Regex(Regex.Escape(term).Replace("\\*", ".*").Replace("\\?", "."), ro);
					if (m.Groups[1].Length > 0)
						mustNot.Add(r);
					else
						must.Add(r);
				}
			}

			public bool IsMatch(string Test)
			{
				if (Test == null)
					return false;
				foreach (Regex r in must)
					if (!r.IsMatch(Test))
						return false;
				foreach (Regex r in mustNot)
					if (r.IsMatch(Test))
						return false;
				return true;
			}

			public bool IsMatch(object Test)
			{
				return Test != null && IsMatch(Test.ToString());
			}
		}
	}
}
