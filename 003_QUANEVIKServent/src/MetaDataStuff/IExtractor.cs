/*
 * A named extractor that returns a collection from a transfer and file name, with its schemas.
 */
using QUANEVIK.Servent.TransferStuff;

namespace QUANEVIK.Servent.MetaDataStuff
{
	public interface IExtractor
	{
		string  Name { get; }

		System.Collections.ICollection Extract(Transfer t, string Filename);

		SchemaInfo []      Schemas { get; }
	}
}
