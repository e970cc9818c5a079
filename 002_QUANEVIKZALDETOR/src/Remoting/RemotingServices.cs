/*
 * Tracks remoted objects and sets up remoting channels. RemoteObjectManager registers with
 * TrackingServices when constructed and unregisters in its finalizer. Marshaling records the
 * object under its runtime type; unmarshaling or disconnection drops that record, and each step
 * then raises the matching delegate. RemotingServices creates an HTTP or TCP channel, moving up
 * from a desired port until one is free, and records the port it got.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Services;

namespace QUANEVIK.ZALDETOR.Remoting
{
	public class RemoteObjectManager : ITrackingHandler
	{
		public delegate void TrackingEventHandler(object sender, TrackingEventArgs e);
		public TrackingEventHandler Marshaled, Unmarshaled, Disconnected;

		public class TrackingEventArgs : EventArgs
		{
			public readonly object obj;
			public readonly ObjRef or;

			public TrackingEventArgs(object obj, ObjRef or)
			{
				this.obj = obj; this.or = or;
			}
		}

		/// <summary>
		/// Entries are keyed by the object's runtime type. Reads cast the value to IList, so one
		/// type can hold several entries. Every access happens under lock(this).
		/// </summary>
		protected readonly QUANEVIK.ZALDETOR.HashtableDuplicateIndex hdiObjectsByType = new QUANEVIK.ZALDETOR.HashtableDuplicateIndex();

		public RemoteObjectManager()
		{
			TrackingServices.RegisterTrackingHandler(this);
		}

		~RemoteObjectManager()
		{
			TrackingServices.UnregisterTrackingHandler(this);
		}

		public virtual TrackingEventArgs[] GetObjects(Type t)
		{
			lock (this)
			{
				// Copies the list under the lock so callers get a snapshot that later marshaling
				// or untracking won't change.
				var al = new ArrayList((IList)hdiObjectsByType[t]);
				return (TrackingEventArgs[])al.ToArray(typeof(TrackingEventArgs));
			}
		}

		public virtual void MarshaledObject(object obj, ObjRef or)
		{
			var tea = new TrackingEventArgs(obj, or);
			lock (this) hdiObjectsByType[obj.GetType()] = tea;
			// Handlers run after the entry is stored and outside the lock.
			if (Marshaled != null) Marshaled(this, tea);
		}

		protected void DumpChannelInfo(System.Runtime.Remoting.IChannelInfo info)
		{
			foreach (object data in info.ChannelData)
			{
				var log = data as System.Runtime.Remoting.Channels.ChannelDataStore;
				if (log != null)
				{
					foreach (var uri in log.ChannelUris)
					{
						QUANEVIK.ZALDETOR.DebugMessages.WriteLine("      -- ChannelUris:" + uri);
					}
				}
			}
		}

		public virtual void UnmarshaledObject(object obj, ObjRef or)
		{
			QUANEVIK.ZALDETOR.DebugMessages.WriteFormat("Tracking: An instance of {0} was unmarshaled. The instance HashCode is: {1}", obj.ToString(), obj.GetHashCode().ToString());
			Untrack(obj);
			if (Unmarshaled != null) Unmarshaled(this, new TrackingEventArgs(obj, or));
		}

		protected virtual bool Untrack(object obj)
		{
			lock (this)
			{
				// Only the first entry holding this same reference is removed. Returning right
				// after Remove means the list is not enumerated after it changes.
				foreach (TrackingEventArgs tea in (IList)hdiObjectsByType[obj.GetType()])
				{
					if (obj == tea.obj)
					{
						hdiObjectsByType.Remove(obj.GetType(), tea);
						return true;
					}
				}
			}
			return false;
		}

		public virtual void DisconnectedObject(object obj)
		{
			QUANEVIK.ZALDETOR.DebugMessages.WriteFormat("Tracking: An instance of {0} was disconnected. The instance HashCode is: {1}", obj.ToString(), obj.GetHashCode().ToString());
			Untrack(obj);
			// No ObjRef is available on disconnection, so the event carries null.
			if (Disconnected != null) Disconnected(this, new TrackingEventArgs(obj, null));
		}

	}

	public class RemotingServices	// static
	{
		public class ChanNames
		{
			public const string Http = "http";
			public const string Tcp = "tcp";
		}

		public static readonly Hashtable ChannelPortsByType = new Hashtable();

		public static string[] RegisteredWellKnownServiceUris
		{
			get
			{
				var wkstes = System.Runtime.Remoting.RemotingConfiguration.GetRegisteredWellKnownServiceTypes();
				string[] objectUris = new string[wkstes.Length];
				for (int i = 0; i < objectUris.Length; ++i) objectUris[i] = wkstes[i].ObjectUri;
				return objectUris;
			}
		}

		public static System.Runtime.Remoting.Channels.IChannel CreateAndRegisterChannel(string ChanName,
			int PortDesired, out int PortActual)
		{
			System.Runtime.Remoting.Channels.IChannel chan = null;
			// Example: desired port 8080 while 8080 is in use yields a channel on 8081 and
			// PortActual 8081. Any other socket error, or an unknown channel name, ends the loop
			// with an exception.
			PortActual = PortDesired;
			while (true)
			{
				try
				{
					switch (ChanName)
					{
					case ChanNames.Http:
						chan = new System.Runtime.Remoting.Channels.Http.HttpChannel(PortActual);
						break;
					case ChanNames.Tcp:
						chan = new System.Runtime.Remoting.Channels.Tcp.TcpChannel(PortActual);
						break;
					default:
						throw new Exception(string.Format("Unknown ChanType={0}", ChanName));
					}
				}
				catch (System.Net.Sockets.SocketException ex)
				{
					// 10048 is the Winsock address-in-use code, and only this error moves on to
					// the next port.
					if (ex.ErrorCode == 10048) // "Address in use"
					{						   // try next port
						chan = null;
						++PortActual;
						continue;
					}
					throw ex;
				}

				ChannelServices.RegisterChannel(chan);
				break;
			}
			// The map is keyed by the channel's own ChannelName.
			ChannelPortsByType[chan.ChannelName] = PortActual;
			return chan;
		}
	}	// class RemotingServices
}
