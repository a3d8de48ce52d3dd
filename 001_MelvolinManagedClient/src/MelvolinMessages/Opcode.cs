namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// First byte of every hub message; it decides the message type and whether the common header
    /// carries a socket number (see <see cref="MelvolinMessage"/>).
    /// </summary>
    internal enum Opcode : byte
    {
        HelloClientRequest = 0x01,
        HelloClientResponse = 0x02,
        DisconnectClientIndication = 0x03,
        GetHostByNameRequest = 0x04,
        GetHostByNameResponse = 0x05,

        ConnectTcpRequest = 0x10,
        ConnectTcpResponse = 0x11,
        StartTcpServerRequest = 0x12,
        StartTcpServerResponse = 0x13,
        AcceptTcpConnectionIndication = 0x14,
        SendTcpRequest = 0x15,
        SendTcpResponse = 0x16,
        ReceiveTcpDataIndication = 0x17,

        StartUdpServerRequest = 0x20,
        StartUdpServerResponse = 0x21,
        SendUdpToRequest = 0x22,
        SendUdpToResponse = 0x23,
        ReceiveUdpDataIndication = 0x24,

        CloseSocketRequest = 0x30,
        CloseSocketResponse = 0x31,
        CloseSocketIndication = 0x32,
    }
}
