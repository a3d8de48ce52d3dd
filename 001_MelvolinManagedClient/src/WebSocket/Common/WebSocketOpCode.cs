namespace Melvolin.ManagedClient.WebSocket.Common
{
	//
    // Summary:
    //     When a WebSocket message comes in, these are the kinds of messages that might
    //     have arrived, aside from Close which is represented by a close message.
    internal enum WebSocketOpCode
    {
        //
        // Summary:
        //     The continuation opcode.
        ContinuationFrame = 0,
        //
        // Summary:
        //     The text opcode.
        TextFrame = 1,
        //
        // Summary:
        //     The binary opcode.
        BinaryFrame = 2,
        //
        // Summary:
        //     The connection close opcode.
        ConnectionClose = 8,
        //
        // Summary:
        //     The ping opcode.
        Ping = 9,
        //
        // Summary:
        //     The pong opcode.
        Pong = 10
    }
}
