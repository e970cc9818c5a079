/*
 * A proxy contract with a read-only name and attributes, a settable endpoint, and self-validation.
 */
using System.Collections.Specialized;
using System.Net;

namespace QUANEVIK.Servent.Proxies
{
	public interface IPAProxy
	{

		string Name
		{ 
			get;
		}

		NameValueCollection Attributes
		{
			get;
		}


		bool Validate();

		IPEndPoint Address
		{
			get;set;
		}


	}//interface IPAProxy
}
