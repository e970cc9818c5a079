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
}
