/*
 * Declares a connection that sends a single packet, reporting success, and flushes output.
 */
namespace QUANEVIK.Servent
{
	public interface IConnectionGnutella
	{
		bool	SendPacket(SendPacketInfo spi);
		void	Flush();
	}

}
