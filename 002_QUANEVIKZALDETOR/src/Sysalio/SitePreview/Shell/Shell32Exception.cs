using System;

namespace Sysalio.SitePreview.Shell
{
	/// <summary>
	/// A shell call returned a failing HRESULT; the HRESULT is kept in HResult.
	/// </summary>
	public class Shell32Exception : Exception
	{
		public Shell32Exception(uint hresult, string message) : base(message)
		{
			HResult = (int)hresult;
		}
	}
}
