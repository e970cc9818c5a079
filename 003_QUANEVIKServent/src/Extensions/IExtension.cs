
namespace QUANEVIK.Servent.Extensions
{
	/// <summary>
	/// Gives a short text form for display.
	/// </summary>
	public interface IDataAsHuman
	{
		///<summary>
		/// ideally this should be 50 chars for uniformity, although longer is allowed.
		///</summary>
		string DataAsHuman();

	}// Idataashuman

	/// <summary>
	/// One extension block inside a packet, with header and data parts.
	/// </summary>
	public interface IExtension
	{
		/// <summary>
		/// Reports whether the data is well formed.
		/// </summary>
		bool			Validate();

		JBT.BufferOffset	Header();
		JBT.BufferOffset	DataAsByte();
		string			DataAsString(System.Text.Decoder d);

		///<summary>
		/// ideally this should be 50 chars for uniformity, although longer is allowed.
		///</summary>
		string			DataAsHuman();

		// Writes the data into the buffer and returns # of bytes that are written
		// count includes what the seperators are. It's the length of the extension
		// that is.
		int				Write(byte[] buf, int offset);

		// this states if the data is text or not. Used to cause non-text
		// to never be written to the CSCP_EXT preamble
		bool			DataIsText	{ get; }

		///<summary>
		/// returns the Verb+Extension length
		///</summary>
		int				TotalLength	{ get; }

		/// <summary>
		/// Names the kind of extension.
		/// </summary>
		ExtensionID		ID			{ get; }

		/// <summary>
		/// The decoded data held by this extension.
		/// </summary>
		IExtensionData	ED			{ get; }
	}// interface IExtension
}// namespace QUANEVIK.Servent.Extensions

namespace QUANEVIK.Servent.Extensions
{
	using JBT = QUANEVIK.ZALDETOR;
	/// <summary>
	/// Raw data of one extension, without the extension framing.
	/// </summary>
	public interface IExtensionData
	{
		JBT.BufferOffset	GetRawData();
		bool			Validate();

		ExtensionID		ID_get();
	}// interface IExtensionData
}//namespace QUANEVIK.Servent.Extensions
