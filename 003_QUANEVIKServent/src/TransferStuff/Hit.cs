/*
 * Describes one remote source for a download: where it is, which file it names, and what state it
 * is in. A Hit can be built from a plain Uri, from a local item and endpoint, or from a query-hit
 * result. Fields marked XmlIgnore, such as retry counters, spans and metadata, exist only at
 * runtime; the rest round-trip through XML, with uri_s standing in for the Uri. Spans record
 * transfer attempts against this source, and Clean prunes them, optionally scrubbing them down to
 * a single span.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;

using System.Xml.Serialization;

using QUANEVIK.ZALDETOR;

using QUANEVIK.Servent.Extensions;
using static QUANEVIK.Servent.FileSystem;

namespace QUANEVIK.Servent.TransferStuff
{
	[Serializable]
	public class Hit: TransferHitBase, System.IComparable
	{
		[XmlType("HitState")]
		public enum State
		{
			NoInit, 
			Valid, 
			Error
		}

		[Flags]
		public enum Fixups
		{
			DontEncodeUri = 1,
			UseLocalProxy = 2,
		}
		public Fixups fixups=0;
		public State state=State.NoInit;

		[System.Xml.Serialization.XmlIgnore()]
		public Uri uri=null;
		[System.Xml.Serialization.XmlElement("uri")]
		public string uri_s
		{
			get
			{
				if (null!=uri)
					return uri.ToString();
				else
					return null;
			}
			// Null or empty text leaves any existing uri unchanged.
			set
			{
				if (null!=value && value.Length>0)
					uri=new Uri(value);
			}
		}

		[System.Xml.Serialization.XmlIgnore()]
		public IPAddress AddrResolved=null;
		
		public int FileIndex;
		public byte[] ServentID;
		public int Speed, DownloadMeshEntries;
		public string Addr;
		public int Port;
		public bool Push=false;
		public string RemoteHostName;
		public DateTime dtDiscovered=DateTime.Now;
		private string p_ErrorMessage;
		public string VendorCode;
		public string Server;

		[System.Xml.Serialization.XmlIgnore()]
		internal int AttemptsPush=0;
		[System.Xml.Serialization.XmlIgnore()]
		public int Attempts=0;

		[System.Xml.Serialization.XmlIgnore()]
		public int tcLastConnectAttempt=0;

		[System.Xml.Serialization.XmlIgnore()]
		public int tcEarliestPossibleRetryAttempt=0;

		[System.Xml.Serialization.XmlIgnore()]
		public ArrayList SpanList=new ArrayList(32);

		[System.Xml.Serialization.XmlIgnore()]
		public QueryHit.Result res;

		[System.Xml.Serialization.XmlIgnore()]
		public ArrayList MetaList=new ArrayList();

		public string ErrorMessage
		{
			get
			{
				return p_ErrorMessage;
			}
			// Any non-null message switches state to Error; setting null does not switch it back.
			set
			{
				p_ErrorMessage=value;
				if (null!=p_ErrorMessage)					
					state=State.Error;
			}
		}
		
		public bool Error
		{
			get
			{
				return state==State.Error;
			}
		}
		
		public Hit()
		{
		}

		public Hit(Uri uri): this(uri, null, -1)
		{
		}
		/// <summary>
		/// With a null name, the file name is derived from the Uri; the Uri-only constructor passes
		/// -1 as the length.
		/// </summary>
		public Hit(Uri uri,string name, long length)
		{
			if (null==name)
				name=Transfer.Uri2Name(uri);
			
			state=State.Valid;
			Push=false;
			FileIndex=-1;
			FileNameRemote=name;
			Length=length;
			Addr=uri.Host;
			Port=uri.Port;
			this.uri=uri;
		}

		public Hit(IItem i, string Server, IPEndPoint ipep)
		{
			FileIndex=i.FileIndex;
			FileNameRemote=i.Name;
			Length=i.Length;
			this.Server=Server;
			Addr=ipep.Address.ToString();
			Port=ipep.Port;

			uri=ServentGnutella.CreateUri(null, ipep.Address, Port, FileIndex, FileNameRemote);
		}

		/// <summary>
		/// Chains to the parameterless constructor, then copies file and host details from the
		/// result and its query hit.
		/// </summary>
		public Hit(DescriptorHeader dh, QueryHit qh, QueryHit.Result res): this()
		{
			this.res=res;

			state=State.Valid;
			FileNameRemote=res.FileName;
			FileIndex=res.FileIndex;
			Length=res.FileSize;
			ServentID=(byte[])qh.ServentId.Clone();
			Speed=qh.Speed;
			Addr=qh.Addr.ToString();
			Port=qh.Port;
			
			// If the trailer cannot be read, VendorCode and Push keep their defaults.
			try
			{
				VendorCode=qh.Trailer.VendorCode;
				Push=(Ternary.True==qh.Trailer.OpenDataFlagPush);
			}
			catch(Exception e){}

			uri=ServentGnutella.CreateUri(null, qh.Addr, Port, FileIndex, FileNameRemote);
			
			// switch to the HUGE urn instead of the traditional URL
			IExtension hugeExt=ExtensionBase.Find(res.Extensions, ExtensionID.Vs.Bitzi.URN);
			// When the result carries a Bitzi URN extension and the vendor does not need old-style
			// URLs, the uri is rebuilt from the URN in place of the file index and name.
			if (null!=hugeExt)
			{
				Vendor v=ServentBase.vendors.FindByCode(VendorCode);
				if (!v.OldStyleUrls)
				{
					uri=ServentGnutella.CreateUri(null, qh.Addr, Port, hugeExt.DataAsString(null));
					
				}
			}

			// add all of our extensions to our no worries ArrayList.
			AddMetas(res.Extensions);
			AddHashes(res.Extensions);
		}

		/// <summary>
		/// Only the bitrate extension becomes a Meta; all others are skipped.
		/// </summary>
		public void AddMetas(ICollection Extensions)
		{
			foreach (IExtension ext in Extensions)
			{
				if (ext.ID==ExtensionID.Vs.Gnotella.Bitrate)
				{
					MetaList.Add(new Meta(ext.ID.HumanName, ext.DataAsHuman()));
				}
			}
		}
		
		/// <summary>
		/// Orders by Attempts, ascending, so sorting puts the least-tried sources first.
		/// </summary>
		public int CompareTo(object o2)
		{
			Hit h2=(Hit)o2;
			int comp=this.Attempts-h2.Attempts;
			return comp;
		}

		internal void Clean(bool Scrub)
		{
			try
			{
				ArrayList Remove=null;
				int i;

				for (i=0; i<SpanList.Count; i++)
				{
					Span span=(Span)SpanList[i];
					// An inactive span that never moved a byte is dropped only when its status is
					// 0 or 503; a span that transferred data or is still active is flushed
					// instead.
					if (!span.Active && 0==span.bytesProcessed)
					{
						if (0==span.StatusCode || 503==span.StatusCode)
							Stuff.ArrayListAdd(ref Remove, span);
					}
					else
					{
						span.Flush();
					}
					
					if (Scrub)
					{
						span.HeaderListIncoming.Clear();
						span.HeaderListOutgoing.Clear();
					}
				}
				Stuff.RemoveItems(SpanList, Remove);

				// After sorting by date, every span but the last is removed; for example, with
				// three spans the first two go.
				if (Scrub && SpanList.Count>1)
				{
					SpanList.Sort(Span.DateComparer.Instance());
					SpanList.RemoveRange(0, SpanList.Count-1);
				}
				if (Scrub)
				{
					MetaList.Clear();
				}
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
			}
		}

		public bool SupportsKeepAlive {get {return true;}}
		
		/// <summary>
		/// Sums bytes only over spans that are not in error.
		/// </summary>
		internal long bytesProcessed
		{
			get
			{
				long cur=0;
				foreach (Span span in SpanList)
				{
					if (!span.Error)
						cur+=span.bytesProcessed;
				}
				return cur;
			}
		}

		public Span[] Spans
		{
			get
			{
				return (Span[])SpanList.ToArray(typeof(Span));
			}
			set
			{
				Stuff.ArrayListSet(ref SpanList, value);
			}
		}
		
		/// <summary>
		/// Just for display purposes
		/// </summary>
		public int ActiveSpans
		{
			get
			{
				int ret=0;
				foreach (Span span in Spans)
				{
					ret+=span.Active ? 1 : 0;
				}
				return ret;
			}
		}
		
		/// <summary>
		/// Both ids need a non-null uri; the service id XORs the host and port hashes, in the same
		/// way as MachineServiceID.
		/// </summary>
		public int RemoteMachineID
		{
			get {return uri.Host.GetHashCode();}
		}
		public int RemoteMachineServiceID
		{
			get {return uri.Host.GetHashCode() ^ uri.Port.GetHashCode();}
		}

		public string RemoteMachineServiceIDReadable
		{
			get {return Format.Host(uri.Host, 0, uri.Port, false);}
		}

		public Meta[] Metas
		{
			get
			{
				return (Meta[])MetaList.ToArray(typeof(Meta));
			}
			set
			{
				Stuff.ArrayListSet(ref MetaList, value);
			}
		}
	}
 }
