/*
 * Vendor message listing the message identifications this side can create. Its payload is a 2-byte
 * count followed by one 8-byte identification for each key in the creation table. Validate ties
 * the payload length to that count.
 */
using System;
using System.Runtime.Remoting;
using System.Xml;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.VendorMessages
{
	public class Supported : VendorMessage
	{
		#region Members
		public static readonly new Identification Id = new Identification("RSLL", 0x1001, 0x0002);
		#endregion

		protected class Offsets2
		{
			public const int Vector = Offsets.Payload;
			public const int Messages = Vector + 2;
		}

		public static VendorMessage CreateProc(byte[] bRaw)
		{
			return new Supported(bRaw);
		}

		private Supported(byte[] bRaw) : base(bRaw)
		{
		}

		public override bool Validate()
		{
			// Example: a 42-byte payload leaves 40 bytes, which is five identifications, so
			// VectorSize must be 5.
			int cbMymessages = PayloadLength - 2;
			return 
				base.Validate() && 
				(0 == cbMymessages % sizeof(ulong)) && 
				((cbMymessages / sizeof(ulong)) == VectorSize);
		}

		/// <summary>
		/// Built from the creation table's keys, in Hashtable order. The static constructor alone
		/// registers five keys, because ping and pong share one.
		/// </summary>
		public Supported() : base(
			Id, 
			sizeof(ushort) + sizeof(ulong)*CreationProcs.Count
			)
		{
			int offset = Offsets2.Messages;
			VectorSize = (ushort)CreationProcs.Count;
			foreach(Identification ident in CreationProcs.Keys)
			{
				ident.Write(bRaw, offset);
				offset += sizeof(ulong);
			}
		}

		public ushort VectorSize
		{
			get{ return Raw.ReadUInt16FromBuf(bRaw, Offsets2.Vector);}
			set{ Raw.WriteUInt16ToBuf(bRaw, Offsets2.Vector, value);}
		}

		protected override void ToStringAVPairs(XmlTextWriter w)
		{
			base.ToStringAVPairs(w);
			w.WriteAttributeString("VectorSize", VectorSize.ToString());
		}

		protected override void ToStringChildNodes(XmlTextWriter w)
		{
			base.ToStringChildNodes (w);

			foreach(Identification id in this.Ids)
			{
				w.WriteStartElement("Message");
				
				w.WriteAttributeString("VendorCode", id.VendorCode);
				w.WriteAttributeString("Selector", id.Selector.ToString());
				w.WriteAttributeString("Version", id.Version.ToString());
				
				w.WriteEndElement();
			}
		}

		public Identification[] Ids
		{
			get
			{
				// The count comes from the buffer length, not from VectorSize.
				Identification[] ids = new Identification[(bRaw.Length - Offsets2.Messages) / sizeof(ulong)];
				for(int i=0; i < ids.Length; i++)
				{
					// Assigning through the ref fills the array element in place.
					ref Identification id = ref ids[i];
					id = Identification.Create(bRaw, Offsets2.Messages + sizeof(ulong) * i);
				}

				return ids;
			}
		}
	}
}
