/*
 * Serves GET requests on /gnutella/pushproxy and relays them as Push messages into the Gnutella
 * network. Go parses FileIndex, Port, Addr and ServentId from the request parameters. It then
 * searches every Gnutella servent's active connections for one whose ServentId matches, and sends
 * the Push there. The reply is 202 when sent, 410 when no matching connection exists, and 400 when
 * any parameter fails to parse. The static ServiceOffered instance carries the Type and Ver
 * attributes that ProxyAnnouncementSystem reads when advertising this service.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.Proxies
{
	/// <summary> Provides a HTTP resource that recieves web-form-encoded PUSH requests and sends them through the P2P network </summary>
	///<remarks>See http://www.clip2.com/neoseti3120.htm</remarks>
	public class PushProxy : IPAProxy, ServentWebserver.IHandler
	{
		public class Vs
		{
			public const string Name = "PUSH";
			public const string Version = "0.1";
			public const string Obj = "/gnutella/pushproxy";
			public static int MaxProxiesToReport = 3;

			/// <summary>
			/// This single shared instance is both the advertised service and a web request
			/// handler. The static constructor fills in its attributes before first use.
			/// </summary>
			static PushProxy ServiceOffered_p = new PushProxy(new NameValueCollection());

			public static PushProxy ServiceOffered {get{return ServiceOffered_p;}}

			static Vs()
			{
				ServiceOffered_p.Attributes.Add("Type",Name);
				ServiceOffered_p.Attributes.Add("Ver",Version);
			}
		}

		public class HttpParamsNames
		{
			public const string Port = "Port";
			public const string Addr = "Addr";
			public const string ServentId = "ServentId";
			public const string FileIndex = "FileIndex";
		}

		readonly NameValueCollection nvc;

		public string Name {get{return Vs.Name;}}
		public NameValueCollection Attributes {get{return nvc;}}

		System.Net.IPEndPoint Address_p = null;
		public System.Net.IPEndPoint Address
		{
			get{return Address_p;}
			set {Address_p = value;}
		}
		/// <summary>
		/// Validation needs Ver to equal "0.1" exactly and Type to equal "PUSH". Any other
		/// advertised version is rejected.
		/// </summary>
		public bool Validate() { return Vs.Version == Attributes.Get("Ver") && Name == Attributes.Get("Type"); }

		public static IPAProxy Create(NameValueCollection nvc)
		{
			return new PushProxy(nvc);
		}

		public PushProxy(NameValueCollection nvc)
		{
			this.nvc=nvc;
		}

		public bool Go(ServentWebserver ws,ConnectionWebserver conn,WebHelpers.RequestInfo ri,NameValueCollection nvResponse)
		{
			// Returning false lets the webserver offer the request to other handlers. Every
			// request that matches the path and verb returns true, whatever the outcome.
			if(ri.Obj!=Vs.Obj || ri.Verb!="GET")
				return false;
			Hashtable ht = ri.htParams;
			try{
				Push p = new Push();
				// A missing parameter gives int.Parse a null, which throws. That lands in the
				// catch block and produces the 400 reply.
				p.FileIndex = int.Parse((string) ht[HttpParamsNames.FileIndex]);
				p.Port = int.Parse((string) ht[HttpParamsNames.Port]);
				p.Addr = System.Net.IPAddress.Parse((string) ht[HttpParamsNames.Addr]);
				p.ServentId = Raw.HexString2Buf((string) ht[HttpParamsNames.ServentId]);
				
				foreach(IServent s in ws.serventManager.servents)
				{
					if (s is ServentGnutella)
					{
						ServentGnutella servGnut = (ServentGnutella) s;
						foreach(ConnectionGnutellaGnet g in servGnut.connections.ToList(typeof(ConnectionGnutellaGnet)))
						{
							if (g.ActiveConnection && Raw.ArrayCmp(p.ServentId,g.ServentId))
							{
								// Only the first active matching connection gets the Push, sent
								// with a header whose TTL is 1.
								g.SendData(p.GenerateHeader(null,1),p); 
								conn.RespondNoContent(nvResponse,202,"PushProxy:Message Sent", "PushProxy:Your message was sent to the requested party.");
								return true; 
							}
						}
					}
				}

				conn.RespondNoContent(nvResponse,410,"PushProxy:Servent not connected","PushProxy:The servent specified in your request is not connected.  Do NOT try again!");
 
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
				conn.RespondNoContent(nvResponse,400,"PushProxy:Bad Request","PushProxy:Request was malformed.  Do NOT try again!");
			}
			return true; 
		}
	} // Class
} // Namespace
