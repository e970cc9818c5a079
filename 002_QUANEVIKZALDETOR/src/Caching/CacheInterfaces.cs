/*
 * Declares a cache keyed by arbitrary objects, and an entry that reports whether it is old for a
 * given integer.
 */
using System;

namespace QUANEVIK.ZALDETOR.Caching
{
	#region Interfaces
	public interface ICache
	{
		void Add(Object key, Object data);
		void Remove(Object key);
		bool Find(Object key, out Object data);
		bool Exists(Object key);
	}

	public interface ICacheEntry
	{
		bool IsOld(int tcEnvironment);
	}
	#endregion
}
