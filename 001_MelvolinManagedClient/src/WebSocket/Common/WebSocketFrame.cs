/*
 * Immutable record of one received WebSocket frame: its FIN flag, its opcode and its decoded
 * payload, which the client's read loop dispatches on.
 */
namespace Melvolin.ManagedClient.WebSocket.Common
{
    internal class WebSocketFrame
    {
        public WebSocketFrame(bool isFinBitSet, WebSocketOpCode webSocketOpCode, byte[] decodedPayload)
        {
            IsFinBitSet = isFinBitSet;
            OpCode = webSocketOpCode;
            DecodedPayload = decodedPayload;
        }

        public bool IsFinBitSet { get; }
        public WebSocketOpCode OpCode { get; }
        public byte[] DecodedPayload { get; }
    }
}
