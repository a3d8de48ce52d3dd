namespace Melvolin.ManagedClient.WebSocket.Common
{
	//
    // Summary:
    //     When a connection is closed, the close message needs a reason code that may
    //     convey the reason for the closure.
    internal enum WebSocketCloseCode
    {
        //
        // Summary:
        //     The normal close code indicates a normal closure, meaning that the purpose for
        //     which the connection was established has been fulfilled.
        Normal = 1000,
        //
        // Summary:
        //     The going away close code indicates that an endpoint is going away, such as a server
        //     going down or a browser having gone away.
        GoingAway = 1001,
        //
        // Summary:
        //     The protocol error close code indicates that an endpoint is terminating the connection
        //     due to a protocol error.
        ProtocolError = 1002,
        //
        // Summary:
        //     The data type not supported close code indicates that an endpoint is terminating
        //     the connection because it has received a type of data it cannot accept (e.g.
        //     an endpoint that understands only text data may send this if it receives a binary
        //     message).
        DataTypeNotSupported = 1003,
        //
        // Summary:
        //     The reserved close code is a reserved value and must not be set as a status code
        //     in a close control frame by an endpoint.
        Reserverd = 1004,
        //
        // Summary:
        //     The reserved, no status code close code is a reserved value and must not be set
        //     as a status code in a close control frame by an endpoint. It is designated for
        //     use in applications expecting a status code to indicate that no status code
        //     was actually present.
        ReserverdNoStatusCode = 1005,
        //
        // Summary:
        //     The reserved, abnormal closure close code is a reserved value and must not be
        //     set as a status code in a close control frame by an endpoint. It is designated
        //     for use in applications expecting a status code to indicate that the connection
        //     was closed abnormally, i.e.: without sending or receiving a Close control frame.
        ReserverdAbnormalClosure = 1006,
        //
        // Summary:
        //     The mismatch data non UTF8 close code indicates that an endpoint is terminating
        //     the connection because it has received data within a message that was not consistent
        //     with the type of the message (e.g. non-UTF-8 data within a text message)
        MismatchDataNonUTF8 = 1007,
        //
        // Summary:
        //     The violation of policy close code indicates that it is terminating the connection
        //     because it has received a message that violates its policy.
        ViolationOfPolicy = 1008,
        //
        // Summary:
        //     The message too large close code indicates that an endpoint is terminating the
        //     connection because it has received a message that is too big for it to process.
        MessageTooLarge = 1009,
        //
        // Summary:
        //     The endpoint expects extension close code indicates that an endpoint (client)
        //     is terminating the connection because it has expected the server to negotiate
        //     one or more extension, but the server did not return them in the response message
        //     of the WebSocket handshake.
        EnpointExpectsExtension = 1010,
        //
        // Summary:
        //     The server unexpected condition close code indicates that a server is terminating
        //     the connection because it encountered an unexpected condition that prevented
        //     it from fulfilling the request.
        ServerUnexpectedCondition = 1011,
        //
        // Summary:
        //     The server reject TLS handshake close code indicates that the server is terminating
        //     the connection because it is rejecting a TLS handshake.
        ServerRegectTlsHandshake = 1015,
    }
}
