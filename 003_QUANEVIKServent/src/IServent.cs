using System;
using System.Collections;
using System.Net.Sockets;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent
{
	/// <summary>
	/// This is the interface for the servent
	/// This servent will only handle minimal packets. It will not create
	/// any auxiliary objects that use this object.
	/// </summary>
	public interface IServent : ITraceMini, IDisposable
	{
		/// <summary>
		/// Verbose chooses how much detail the text holds.
		/// </summary>
		string	ToString(bool Verbose);

		void	Run();

		// These two properties used for outgoing connections
		// We try to rate limit these so that a vendor sort of blends in
		string	UserAgent {	get; set; }
		string	VendorCode { get; set; }

		/// <summary>
		/// Traffic counters for this servent.
		/// </summary>
		Stats	stats {get;}

		int		ID { get; }

		string Name { get; }
		/// <summary>
		/// this call returns an IList of all the connections that this servent
		/// is currently managing. Works for ALL types.
		/// Not safe for enumeration of the returned IList. Must do a Clone().ToArray()
		/// and enumerate that if you don't lock things.
		/// Used only for debugging as it's a long term lock when non-null type specified.
		/// Used for sending packets.
		/// Implementation in the concrete class will do the locking,etc.
		/// </summary>
		IList	GetConnections(System.Type type);

		///<summary>
		/// get a list of all the IPEndpoints that are hardcoded in this sevant.
		/// types will be of the type: System.Net.IPEndpoint
		///</summary>
		IList GetDiscoveredHosts();

		/// <summary>
		/// used for the search box
		/// </summary>
		/// <param name="MinSpeed">minimum speed of any responses back via qh</param>
		/// <param name="Criteria">text of the search</param>
		/// <param name="ExtendedData">IList of ExtensionData that are the payloads want like 'image/jpeg', etc</param>
		IList 	Search(int MinSpeed, string Criteria, System.Collections.ICollection ExtendedData);

		/// <summary>
		/// The flag chooses a full save.
		/// </summary>
		void	Save(bool full);

		/// <summary>
		/// The bytes already read from the socket are passed in buf; check appears to ask only
		/// whether the connection is accepted.
		/// </summary>
		bool	IncomingConnection(bool check, Socket s, byte[] buf);
	}// interface IServent
}
