using System;
using QUANEVIK.ZALDETOR;
using QUANEVIK;

namespace QUANEVIK.Servent.Extensions
{
	/// <summary>
	/// This extension is used to advertise a vendor and its version of its protocol.
	/// </summary>
	/// <remarks>
	/// This implementation currently only supports basic parsing and defaults only.
	/// </remarks>
	public class ExtensionDataVC : ExtensionDataSelfParse, IDataAsHuman
	{
		public class Vs
		{
			/// <summary>
			/// Five bytes: a four-byte vendor code followed by one version byte.
			/// </summary>
			public const int SpecLengthMin = 5;
		}

		/// <summary>Offsets of the fields in the raw data.</summary>
		protected enum Offsets
		{
			VendorCode = 0,
			Version = 4,
		}

		private readonly BufferOffset bo;

		/// <summary>ID associated with this ExtensionData sub-type</summary>
		public override ExtensionID ID_get(){ return ExtensionID.Vs.Swapper.VC; }

		/// <summary>Create the instance.</ssummary>
		public static IExtensionData Create(BufferOffset bo)
		{ ExtensionDataVC ed = null; try{ ed = new ExtensionDataVC(bo); }catch(Exception e){ DebugMessages.WriteException(e); } return ed; }

		/// <summary>The protocol version exposed by the encapsulated servent.</summary>
		public float VersionNum
		{
			get
			{
				return ExtensionDataGuess.VersionRead(bo.GetByte((int)Offsets.Version));
			}
			set
			{
				bo.SetByte((int)Offsets.Version, ExtensionDataGuess.VersionWrite(value));
			}
		}

		/// <summary>The 4 char vendor code e.g. SWAP associates version to specific client</summary>
		private string VendorCode_p = null;
		public string VendorCode
		{
			get
			{
				if (VendorCode_p == null)
					VendorCode_p = QHDTrailer.VendorCodeRead(bo.buffer, bo.offset);
				return VendorCode_p;
			}
			set
			{
				// The write goes straight into the shared buffer at the start of the block.
				QHDTrailer.VendorCodeWrite(value, bo.buffer, bo.offset);
				VendorCode_p = null;
			}
		}

		/// <summary>Self explanatory.</summary>
		public ExtensionDataVC(BufferOffset bo)
		{ this.bo = bo; }

		/// <summary>Self explanatory.</summary>
		public ExtensionDataVC()
		{
			// Version is the last field, so this size covers the vendor code and the version.
			byte[] buf = new byte[(int)Offsets.Version + 1];
			bo = new BufferOffset(buf);
			System.Version v = ServentBase.ProductVer_p;
			// Only the major and minor parts of the product version are stored, each cast to one
			// byte.
			bo.SetByte((int)Offsets.Version, ExtensionDataGuess.VersionWrite((byte)v.Major, (byte)v.Minor));
			VendorCode = ServentBase.VendorCode_s;
		}

		/// <summary>Write to DB, writer, etc...</summary>
		public override BufferOffset GetRawData()
		{
			return bo;
		}

		/// <summary>Passes most basic validation test.</summary>
		public override bool Validate ()
		{
			bool r = true;
			// An unset version byte decodes to zero or less and fails validation, as does a block
			// shorter than five bytes.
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
			// The version is formatted with the current culture's number format.
			return string.Format("<ExtensionDataVC VendorCode=\"{0}\" Version=\"{1}\" />",
				VendorCode, VersionNum);
		}
	}
}
