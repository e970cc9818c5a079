using System;
using QUANEVIK.ZALDETOR;
using QUANEVIK;

namespace QUANEVIK.Servent.Extensions
{
	/// <summary>
	/// This extension is used to advertise ultra-peers and guess the version (UP, LEAF).
	/// </summary>
	/// <remarks>
	/// This implementation currently only supports basic version(UP,LEAF) parsing.
	/// </remarks>
	public class ExtensionDataUP : ExtensionDataSelfParse, IDataAsHuman
	{
		public class Vs
		{
			/// <summary>
			/// Three bytes: version, free UP slots and free leaf slots.
			/// </summary>
			public const int SpecLengthMin = 3;
			public static bool On = true;
		}

		/// <summary>Offsets of the fields in the raw data.</summary>
		protected enum Offsets
		{
			Version = 0,
			SlotsFreeUP = 1,
			SlotsFreeLeaf = 2,
		}

		private readonly BufferOffset bo;

		/// <summary>ID associated with this ExtensionData sub-type</summary>
		public override ExtensionID ID_get(){ return ExtensionID.Vs.Limewire.UP; }

		/// <summary>Create the instance.</ssummary>
		public static IExtensionData Create(BufferOffset bo)
		{ ExtensionDataUP ed = null; try{ ed = new ExtensionDataUP(bo); }catch(Exception e){ DebugMessages.WriteException(e); } return ed; }

		/// <summary>The protocol version exposed by the encapsulated servent.</summary>
		public float VersionNum
		{
			// The version byte goes through the shared Guess version codec, so this reads the same
			// way as that extension does.
			get{ return ExtensionDataGuess.VersionRead(bo.GetByte((int)Offsets.Version)); }
			set{ bo.SetByte((int)Offsets.Version, ExtensionDataGuess.VersionWrite(value)); }
		}

		/// <summary>The number of free UP slots.</summary>
		public byte SlotsFreeUP
		{
			// Getters read the wrapped buffer directly, so they see any later change to the shared
			// bytes.
			get{ return bo.GetByte((int)Offsets.SlotsFreeUP); }
			set{ bo.SetByte((int)Offsets.SlotsFreeUP, value); }
		}

		/// <summary>The number of free Leaf slots.</summary>
		public byte SlotsFreeLeaf
		{
			get{ return bo.GetByte((int)Offsets.SlotsFreeLeaf); }
			set{ bo.SetByte((int)Offsets.SlotsFreeLeaf, value); }
		}

		/// <summary>Self explanatory.</summary>
		public ExtensionDataUP(BufferOffset bo)
		{ this.bo = bo; }

		/// <summary>Self explanatory.</summary>
		public ExtensionDataUP()
		{ byte[] buf = new byte[(int)Offsets.SlotsFreeLeaf + 1]; bo = new BufferOffset(buf); }

		/// <summary>Write to DB, writer, etc...</summary>
		public override BufferOffset GetRawData()
		{
			// This returns the same buffer the properties write into, not a copy.
			return bo;
		}

		/// <summary>Passes most basic validation test.</summary>
		public override bool Validate()
		{
			bool r = true;
			// Version is checked first, so an empty buffer still reads byte 0 before the length is
			// compared.
			if (VersionNum <= 0 || bo.size < Vs.SpecLengthMin)
				r = false;

			return r;
		}

		#region ================================= Interface IDataAsHuman =============================

		public string DataAsHuman()
		{
			return ToString();
		}

		#endregion

		/// <summary>Write to DB, writer, etc...</summary>
		public override string Persist()
		{
			// VersionNum is formatted with the current culture, so the decimal separator can vary.
			return string.Format("<ExtensionDataUP Version=\"{0}\" SlotsFreeUP=\"{1}\" SlotsFreeLeaf=\"{2}\" />",
				VersionNum, SlotsFreeUP, SlotsFreeLeaf);
		}
	}
}
