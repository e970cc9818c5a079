/*
 * Parses proxy-service advertisements from HTTP headers and turns them into proxy objects. It also
 * writes proxy attributes back out as headers. ParseServices splits each X-ProxyService value into
 * attribute/value collections. CreateProxies then looks up each collection's Type in
 * ProxyCreationMap, calls the registered creator, and keeps the proxies that validate.
 * PrintServices does the reverse, turning each proxy's Attributes into one header value. Counts of
 * created and uncreated proxies go to the shared static stats.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Proxies
{
	public class ProxyAnnouncementSystem
	{
		public class Vs
		{
			public const string ProxyService = "X-ProxyService";
			public const string ProxyServer = "X-ProxyServer";

			public const string ProxyNameName = "Type";
			public const string ProxyVersionName = "Ver";

			public const char AttrValDelim = ';';

			public static readonly IPAProxy[] ProxyArrayEmpty = new IPAProxy[0];

			public static Stats stats = new Stats();
		}
	
		public delegate IPAProxy CreateProc(NameValueCollection nvc);
		/// <summary>
		/// Table of known proxy names, maps to callbacks which create and initialize
		/// IPAProxy objects
		/// </summary>
		public static readonly Hashtable ProxyCreationMap = new Hashtable();

		static ProxyAnnouncementSystem()
		{
			// PUSH is the only Type registered here. Parsed services of any other Type find no
			// creator and produce no proxy.
			ProxyCreationMap[PushProxy.Vs.Name] = new CreateProc(PushProxy.Create);
		}

		public ProxyAnnouncementSystem()
		{
		}

		public static NameValueCollection[] ParseServices(NameValueCollection Headers)
		{
			return ParseHeaders(Headers,Vs.ProxyService);
		}

		/// <summary>
		/// Each header value is one service, and its ';'-separated pieces are attribute pairs. A
		/// piece where the regex yields exactly two strings becomes a trimmed name and value. For
		/// example, "Type=PUSH; Ver=0.1" gives Type→PUSH and Ver→0.1. Any other piece is stored as
		/// a trimmed key with an empty value.
		/// </summary>
		protected static NameValueCollection[] ParseHeaders(NameValueCollection Headers,string HeaderName)
		{
			ArrayList al = null;
			string [] hdrValues = Headers.GetValues(HeaderName);

			if (hdrValues != null )
			{
				string [] services;
				NameValueCollection nvc;
				string [] sArr;

				foreach(string hdr in hdrValues) // Each service advertized
				{
					services = hdr.Split(Vs.AttrValDelim);
					nvc = new NameValueCollection();  // Paired Strings
					foreach(string av in services) // Each AVPair
					{
						sArr = Stuff.RegexMatches(av,Stuff.RegexCommon.AEqB,false);
						if (2 == sArr.Length)
							nvc.Add(sArr[0].Trim(),sArr[1].Trim());
						else
							nvc.Add(av.Trim(),"");
					}
					// A service without a Type attribute is dropped. When the header is absent or
					// nothing survives, the result is the empty array, never null.
					if (null != nvc[Vs.ProxyNameName]) // Must have at least a proxy name
						Stuff.ArrayListAdd(ref al,nvc);
				} // Each service
			} // if 
			return null == al ? Stuff.Ks.nvcArrayEmpty: (NameValueCollection[]) al.ToArray(typeof(NameValueCollection)) ;
		}

		/// <summary>
		/// Every proxy is given ipep as its address before validation. A creator failure or a
		/// thrown exception is logged, and that service is skipped without stopping the others.
		/// </summary>
		public static IPAProxy[] CreateProxies(NameValueCollection[] ProxyParameters,System.Net.IPEndPoint ipep)
		{
			ArrayList al = null;
			if (null != ProxyParameters)
			{
				int s = Environment.TickCount;
				foreach(NameValueCollection nvc in ProxyParameters)
				{
					string ProxyName = null;
					IPAProxy Proxy = null;
					try 
					{
						ProxyName = nvc.Get(Vs.ProxyNameName);
						CreateProc prx = (CreateProc) QUANEVIK.ZALDETOR.Stuff.HashTableFind(ProxyCreationMap,ProxyName,null);
						if (null != prx)
						{
							Proxy = prx(nvc);
							if (null != Proxy)
							{
								Proxy.Address = ipep; // Proxy doesn't know how to publish it's Endpoint 
								if (Proxy.Validate())
									Stuff.ArrayListAdd(ref al,Proxy);
							}
						}
					}
					catch(Exception e)
					{
						DebugMessages.WriteException(e);
					}
					// Each service counts as "Created [name]" when the creator returned an object,
					// even if that object then failed Validate. Otherwise it counts as "Not
					// Created [name]".
					Vs.stats.Increment(string.Format("{0} [{1}]",Proxy==null?"Not Created":"Created",ProxyName),1,s);
				}
			}
			return null == al? Vs.ProxyArrayEmpty: (IPAProxy[]) al.ToArray(typeof(IPAProxy));
		}

		public static void PrintServices(NameValueCollection nvc, System.Collections.ICollection ProxyServices)
		{
			PrintHeaders(nvc,Vs.ProxyService,ProxyServices,false);
		}

		/// <summary>
		/// Each non-null proxy becomes one header value in the form "k=v; k2". A key with an empty
		/// value is written alone, and a proxy with no attributes adds no header.
		/// </summary>
		protected static void PrintHeaders(NameValueCollection nvc, string HeaderName, ICollection Proxies, bool PrintAddress)
		{
			foreach(IPAProxy p in Proxies)
			{
				if (null != p)
				{
					string s = "";
					NameValueCollection ats = p.Attributes;
					foreach(string k in ats.Keys)
					{
						string v = ats.Get(k);
						if (s.Length>0)
							s += "; ";
						if (v.Length>0)
							s+= string.Format("{0}={1}",k,v);
						else
							s+= k;
					}
					if (s.Length!=0)
						nvc.Add(HeaderName,s);
				}
			}				
		}


	} // class
} // namespace
