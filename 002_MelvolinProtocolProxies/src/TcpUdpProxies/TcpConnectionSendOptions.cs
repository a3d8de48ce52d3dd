/*
 * Holds how a TCP proxy sends data: the send method, which defaults to Sync, and optional chunk
 * and window sizes, which stay null unless set. Default returns a new instance on each read.
 */
namespace Melvolin.ProtocolProxies.TcpUdpProxies
{
    internal class TcpConnectionSendOptions
    {
        public enum SendMethod
        {
            Sync,
            Unconfirmed
        }

        public TcpConnectionSendOptions()
        {
            Method = SendMethod.Sync;
        }

        public int? MaxChunkPacketSize { get; set; }
        public int? SendWindowSize { get; set; }
        public SendMethod Method;

        public static TcpConnectionSendOptions Default => new TcpConnectionSendOptions();

        public override string ToString()
        {
            return $"method {Method}, MaxChunk={MaxChunkPacketSize}, SendWindowSize={SendWindowSize}";
        }
    }
}
