using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Melvolin.ManagedClient.MelvolinMessages
{
    /// <summary>
    /// A message exchanged with the hub. One message is one binary WebSocket frame, header first.
    ///
    /// Wire format (all multi-byte numbers big-endian):
    /// <code>
    /// header:  opcode (1 byte, <see cref="Opcode"/>) | client id (1) | message id (1)
    ///          | socket (2, only for opcodes from ConnectTcpRequest on: MelvolinMessageWithSocket)
    /// fields:  ushort = 2 bytes; byte = 1; bool = 1 byte (0 or 1);
    ///          ip = 1 length byte (4 or 16) followed by the address bytes;
    ///          string = ushort byte count followed by UTF-8 bytes;
    ///          data = all remaining bytes of the frame (always the last field)
    ///
    /// HelloClientRequest          string userAgent, string fullServiceId, string sessionTicket
    /// HelloClientResponse         ushort status (ClientStatus), ushort keepaliveInterval (s),
    ///                             string hubVersion, string serviceVersion,
    ///                             byte count, count x byte capability (ServiceCapability);
    ///                             the header's client id is the id the hub assigns
    /// DisconnectClientIndication  ushort reason (ClientDisconnectReason)
    /// GetHostByNameRequest        string hostname ("" asks for the site's own address)
    /// GetHostByNameResponse       byte count, count x ip
    /// ConnectTcpRequest           ushort port, ip address                          (socket 0)
    /// ConnectTcpResponse          ushort remotePort, ip remoteAddress, ushort localPort,
    ///                             ip localAddress; socket = the new socket, remotePort 0 = failed
    /// StartTcpServerRequest       ushort port, ip address                          (socket 0)
    /// StartTcpServerResponse      ushort port, ip address; socket = the listening socket
    /// AcceptTcpConnectionIndication  ushort acceptedSocket, ushort localPort, ip localAddress,
    ///                             ushort remotePort, ip remoteAddress; socket = the listening socket
    /// SendTcpRequest              data
    /// SendTcpResponse             (none); one per SendTcpRequest, once the data is sent
    /// ReceiveTcpDataIndication    data
    /// StartUdpServerRequest       ushort port, ip address, bool knxIpLocalAck, bool listenBroadcast,
    ///                             bool notListenOnLocalAddress                     (socket 0)
    /// StartUdpServerResponse      ushort port, ip address; socket = the new socket
    /// SendUdpToRequest            ushort port, ip address, data
    /// SendUdpToResponse           (none)
    /// ReceiveUdpDataIndication    ushort remotePort, ip remoteAddress, data
    /// CloseSocketRequest / CloseSocketResponse / CloseSocketIndication   (none)
    /// </code>
    /// A response carries the message id of its request; indications carry message id 0.
    /// </summary>
    internal abstract class MelvolinMessage
    {
        /// <summary>
        /// Length of the header without the socket field.
        /// </summary>
        protected const int HeaderLength = 3;

        protected MelvolinMessage(Opcode opcode)
        {
            Opcode = opcode;
        }

        public Opcode Opcode { get; }

        public byte ClientId { get; set; }

        public byte MessageId { get; set; }

        /// <summary>
        /// Returns the message for a telegram received from the hub, or null when the telegram is
        /// unknown, short or malformed; it never throws.
        /// </summary>
        public static MelvolinMessage Parse(byte[] data)
        {
            if (data == null || data.Length < HeaderLength)
            {
                return null;
            }

            try
            {
                switch ((Opcode)data[0])
                {
                    case Opcode.HelloClientResponse: return new ClientHelloResponse(data);
                    case Opcode.DisconnectClientIndication: return new ClientDisconnectIndication(data);
                    case Opcode.GetHostByNameResponse: return new GetHostByNameResponse(data);
                    case Opcode.ConnectTcpResponse: return new TcpConnectResponse(data);
                    case Opcode.StartTcpServerResponse: return new TcpServerStartResponse(data);
                    case Opcode.AcceptTcpConnectionIndication: return new TcpServerConnectionIndication(data);
                    case Opcode.SendTcpResponse: return new TcpSendResponse(data);
                    case Opcode.ReceiveTcpDataIndication: return new TcpDataIndication(data);
                    case Opcode.StartUdpServerResponse: return new UdpServerStartResponse(data);
                    case Opcode.SendUdpToResponse: return new UdpSendToResponse(data);
                    case Opcode.ReceiveUdpDataIndication: return new UdpDataIndication(data);
                    case Opcode.CloseSocketResponse: return new CloseSocketResponse(data);
                    case Opcode.CloseSocketIndication: return new CloseSocketIndication(data);
                    default: return null;
                }
            }
            catch (Exception e)
            {
                Logging.Logger.WarnFormat("malformed hub telegram: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Serializes the message as it is now, header first.
        /// </summary>
        public byte[] GetBinaryData()
        {
            var data = new List<byte> { (byte)Opcode, ClientId, MessageId };
            WriteHeaderExtension(data);
            WriteFields(data);
            return data.ToArray();
        }

        public override string ToString()
        {
            return $"{GetType().Name} clientId={ClientId}, msgId={MessageId}";
        }

        protected virtual void WriteHeaderExtension(List<byte> data)
        {
        }

        /// <summary>
        /// Appends the payload fields; requests override it, parsed messages have none to write.
        /// </summary>
        protected virtual void WriteFields(List<byte> data)
        {
        }

        /// <summary>
        /// Reads the header of a parsed message and returns the position of its first field.
        /// </summary>
        protected virtual int ParseHeader(byte[] data)
        {
            if (data.Length < HeaderLength || data[0] != (byte)Opcode)
            {
                throw new MelvolinMessageProtocolException($"telegram is no {Opcode}");
            }

            ClientId = data[1];
            MessageId = data[2];
            return HeaderLength;
        }

        protected static void WriteUint16Field(List<byte> data, ushort value)
        {
            data.Add((byte)(value >> 8));
            data.Add((byte)value);
        }

        protected static void WriteBoolField(List<byte> data, bool value)
        {
            data.Add(value ? (byte)1 : (byte)0);
        }

        protected static void WriteIpAddressField(List<byte> data, IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            data.Add((byte)bytes.Length);
            data.AddRange(bytes);
        }

        protected static void WriteStringField(List<byte> data, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            WriteUint16Field(data, checked((ushort)bytes.Length));
            data.AddRange(bytes);
        }

        protected static byte ExtractByteField(byte[] data, ref int pos)
        {
            CheckLength(data, pos, 1);
            return data[pos++];
        }

        protected static ushort ExtractUint16Field(byte[] data, ref int pos)
        {
            CheckLength(data, pos, 2);
            var value = (ushort)((data[pos] << 8) | data[pos + 1]);
            pos += 2;
            return value;
        }

        protected static IPAddress ExtractIpAddressField(byte[] data, ref int pos)
        {
            var length = ExtractByteField(data, ref pos);
            if (length != 4 && length != 16)
            {
                throw new MelvolinMessageProtocolException($"invalid IP address length {length}");
            }

            CheckLength(data, pos, length);
            var address = new IPAddress(new ReadOnlySpan<byte>(data, pos, length));
            pos += length;
            return address;
        }

        protected static string ExtractStringField(byte[] data, ref int pos)
        {
            var length = ExtractUint16Field(data, ref pos);
            CheckLength(data, pos, length);
            var value = Encoding.UTF8.GetString(data, pos, length);
            pos += length;
            return value;
        }

        protected static byte[] ExtractRemainingData(byte[] data, ref int pos)
        {
            var value = new byte[data.Length - pos];
            Array.Copy(data, pos, value, 0, value.Length);
            pos = data.Length;
            return value;
        }

        private static void CheckLength(byte[] data, int pos, int length)
        {
            if (pos + length > data.Length)
            {
                throw new MelvolinMessageProtocolException("telegram too short");
            }
        }
    }
}
