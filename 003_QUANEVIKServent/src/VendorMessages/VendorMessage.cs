/*
 * Base for vendor messages: an 8-byte header (4-byte vendor code, 2-byte selector, 2-byte version)
 * followed by a payload, all kept in one raw buffer. Create reads the header from incoming bytes
 * and looks up a creation procedure keyed by that identification. It returns the typed message,
 * the generic one when the identification is not registered, or null when validation fails.
 * Subclasses add fields at fixed offsets after the header and extend the XML dump through
 * ToStringAVPairs and ToStringChildNodes.
 */
using System;
using System.Collections;
using System.Threading;
using System.Xml;

using QUANEVIK.ZALDETOR;

namespace QUANEVIK.Servent.VendorMessages
{
	public class VendorMessage : Payload
	{
		#region Constants
		public class Vs
		{
			public const string HeaderVersion = "0.1";
		};
		#endregion

		#region Members
		protected const int SpecLengthMin = (int)Offsets.Payload;
		// Static Members
		public static long TotalCreated;
		/// <summary>
		/// Stays at its default when the raw buffer is shorter than the header.
		/// </summary>
		private readonly Identification Id_p;
		#endregion

		#region Nested Types
		protected class Offsets
		{
			//  0		VendorCode
			//  4		Selector
			//  6		Version
			//  8...	Payload
			public const int Payload = 8;
		}

		/// <summary>
		/// Key for the creation table. Hashtable lookups use this hash together with the default
		/// struct equality over all three fields.
		/// </summary>
		public struct Identification
		{
			public readonly string VendorCode;
			public readonly ushort Selector;
			public readonly ushort Version;

			#region Construction
			public override int GetHashCode()
			{
				int val = (int)Selector.GetHashCode() ^ (int)Version.GetHashCode();
				if (Stuff.StringHasData(VendorCode))
					val ^= VendorCode.GetHashCode();
				return val;
			}

			public Identification(string VendorCode, ushort Selector, ushort Version)
			{
				this.VendorCode = VendorCode;
				this.Selector = Selector;
				this.Version = Version;
			}
			#endregion
			/// <summary>
			/// Writes the 8-byte form: vendor code at +0, selector at +4 and version at +6.
			/// Supported relies on this size matching sizeof(ulong).
			/// </summary>
			public void Write(byte[] buffer, int offset)
			{
				QHDTrailer.VendorCodeWrite(this.VendorCode, buffer, offset);
				Raw.WriteUInt16ToBuf(buffer, offset + Offsets.Selector, Selector);
				Raw.WriteUInt16ToBuf(buffer, offset + Offsets.Version, Version);
			}

			private class Offsets
			{
				public const int VendorCode = 0;
				public const int Selector = VendorCode + 4;
				public const int Version = Selector + 2;
			}

			public static Identification Create(byte[] buffer, int offset)
			{
				return new Identification(
					QHDTrailer.VendorCodeRead(buffer, offset),
					Raw.ReadUInt16FromBuf(buffer, offset + Offsets.Selector),
					Raw.ReadUInt16FromBuf(buffer, offset + Offsets.Version)
					);
			}
		};

		public delegate VendorMessage DCreateProc(byte[] bRaw);
		#endregion

		#region Construction
		/// <summary>
		/// Maps Identification to DCreateProc. A later registration with the same key replaces the
		/// earlier one.
		/// </summary>
		protected static readonly Hashtable CreationProcs = new Hashtable();

		static VendorMessage()
		{
			AddCreationProc(HopsFlow.Id, 
				new DCreateProc(HopsFlow.CreateProc));

			AddCreationProc(QUANEVIK.Servent.VendorMessages.Supported.Id, 
				new DCreateProc(QUANEVIK.Servent.VendorMessages.Supported.CreateProc));

			AddCreationProc(ConnectbackTCP.Id, 
				new DCreateProc(ConnectbackTCP.CreateProc));

			AddCreationProc(QUANEVIK.Servent.VendorMessages.ConnectbackUDP.Id, 
				new DCreateProc(QUANEVIK.Servent.VendorMessages.ConnectbackUDP.CreateProc));

			AddCreationProc(ServicePing.Id, 
				new DCreateProc(ServicePing.CreateProc));

			// Uses the same key as ServicePing, so it replaces the ping's entry and
			// ServicePong.CreateProc serves both.
			AddCreationProc(ServicePong.Id, 
				new DCreateProc(ServicePong.CreateProc));
		}

		public static VendorMessage Create(byte[] bRaw)
		{
			// This generic parse only reads the header, so its identification can select the
			// concrete type.
			VendorMessage vm = new VendorMessage(bRaw);
			if(vm.Validate())
			{
				Identification idQuery = new Identification(
					vm.Id_p.VendorCode,
					vm.Id_p.Selector,
					vm.Id_p.Version
					);

				DCreateProc CreateProc = (DCreateProc) Stuff.HashTableFind(
					CreationProcs, 
					idQuery, 
					null);

				if(CreateProc != null)
				{
					// The probe instance was counted by its constructor and the concrete one will
					// be counted again, so one count is taken back to keep one count per message.
					Interlocked.Decrement(ref TotalCreated);
					vm = CreateProc(bRaw);
					// A registered type that fails its own checks yields null rather than the
					// generic message.
					if(vm == null || !vm.Validate())
					{
						vm = null;
					}
				}
			}
			else
			{
				vm = null;
			}

			return vm;
		}

		/// <summary>
		/// A buffer shorter than 8 bytes leaves the identification at its default and fails
		/// Validate.
		/// </summary>
		protected VendorMessage(byte[] bRaw)
		{
			Interlocked.Increment(ref TotalCreated);
			this.bRaw = bRaw;
			if (bRaw.Length >= Offsets.Payload)
				Id_p = Identification.Create(bRaw, 0);
		}
		protected VendorMessage(Identification id, int PayloadLength)
		{
			Interlocked.Increment(ref TotalCreated);
			// 8-byte header plus the requested payload, zero-filled, with the identification
			// written at the start.
			bRaw = new byte[(int)(8U + PayloadLength)];
			this.Id_p = id;
			Id_p.Write(bRaw, 0);
		}
		#endregion
		public override string ToString()
		{
			XmlTextWriter w = Stuff.XmlTWCreate();
			w.Formatting = System.Xml.Formatting.Indented;
			w.WriteStartElement(this.GetType().ToString());
			ToStringAVPairs(w);
			ToStringChildNodes(w);
			w.WriteEndElement();

			return Stuff.XmlTWClose(ref w);
		}

		protected virtual void ToStringAVPairs(XmlTextWriter w)
		{
			w.WriteAttributeString("VendorCode", Id_p.VendorCode);
			w.WriteAttributeString("Selector", Id_p.Selector.ToString());
			w.WriteAttributeString("Version", Id_p.Version.ToString());
			w.WriteAttributeString("PayloadLength", PayloadLength.ToString());
		}

		protected virtual void ToStringChildNodes(XmlTextWriter w)
		{
		}

		/// <summary>
		/// Negative for buffers shorter than the header.
		/// </summary>
		public int PayloadLength { get { return bRaw.Length - 8; } }

		public override DescriptorHeader.PayloadDescriptor GetDescriptor()
		{
			return DescriptorHeader.PayloadDescriptor.VendorMessage;
		}

		public override bool Validate()
		{
			return (8 <= bRaw.Length);
		}

		public static void AddCreationProc(Identification id, DCreateProc cp)
		{
			if (null == cp)
				throw new ArgumentNullException("cp");

			CreationProcs[id] = cp;
		}
	}
}
