// Stand-in for the service's hub (not the real service): the hub's side of the message format, as
// the client documents it in 001 MelvolinMessages/MelvolinMessage.cs and Opcode.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Melvolin.StandIn
{
    /// <summary>
    /// First byte of every hub message; the same numbers the client uses.
    /// </summary>
    internal enum HubOpcode : byte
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

    /// <summary>
    /// Reads one received message: header on construction, then the fields in wire order
    /// (big-endian numbers; ip = length byte + bytes; string = ushort count + UTF-8).
    /// </summary>
    internal sealed class HubMessageReader
    {
        private readonly byte[] _data;
        private int _pos;

        public HubMessageReader(byte[] data)
        {
            _data = data;
            Opcode = (HubOpcode)ReadByte();
            ReadByte(); // client id
            MessageId = ReadByte();
            if (HasSocket(Opcode))
            {
                Socket = ReadUInt16();
            }
        }

        public HubOpcode Opcode { get; }

        public byte MessageId { get; }

        public ushort Socket { get; }

        /// <summary>
        /// Messages from ConnectTcpRequest on carry a socket number in their header.
        /// </summary>
        public static bool HasSocket(HubOpcode opcode)
        {
            return (byte)opcode >= (byte)HubOpcode.ConnectTcpRequest;
        }

        public byte ReadByte()
        {
            Need(1);
            return _data[_pos++];
        }

        public ushort ReadUInt16()
        {
            Need(2);
            var value = (ushort)((_data[_pos] << 8) | _data[_pos + 1]);
            _pos += 2;
            return value;
        }

        public IPAddress ReadIp()
        {
            var length = ReadByte();
            if (length != 4 && length != 16)
            {
                throw new InvalidDataException($"invalid IP address length {length}");
            }

            Need(length);
            var address = new IPAddress(new ReadOnlySpan<byte>(_data, _pos, length));
            _pos += length;
            return address;
        }

        public string ReadString()
        {
            var length = ReadUInt16();
            Need(length);
            var value = Encoding.UTF8.GetString(_data, _pos, length);
            _pos += length;
            return value;
        }

        public byte[] ReadRest()
        {
            var value = new byte[_data.Length - _pos];
            Array.Copy(_data, _pos, value, 0, value.Length);
            _pos = _data.Length;
            return value;
        }

        private void Need(int count)
        {
            if (_pos + count > _data.Length)
            {
                throw new InvalidDataException("hub message too short");
            }
        }
    }

    /// <summary>
    /// Builds one message to send: header first, then the fields in the order they are written.
    /// </summary>
    internal sealed class HubMessageWriter
    {
        private readonly List<byte> _data = new List<byte>();

        public HubMessageWriter(HubOpcode opcode, byte clientId, byte messageId, ushort socket = 0)
        {
            _data.Add((byte)opcode);
            _data.Add(clientId);
            _data.Add(messageId);
            if (HubMessageReader.HasSocket(opcode))
            {
                UInt16(socket);
            }
        }

        public HubMessageWriter Byte(byte value)
        {
            _data.Add(value);
            return this;
        }

        public HubMessageWriter UInt16(ushort value)
        {
            _data.Add((byte)(value >> 8));
            _data.Add((byte)value);
            return this;
        }

        public HubMessageWriter Ip(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            _data.Add((byte)bytes.Length);
            _data.AddRange(bytes);
            return this;
        }

        public HubMessageWriter String(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            UInt16(checked((ushort)bytes.Length));
            _data.AddRange(bytes);
            return this;
        }

        public HubMessageWriter Data(ReadOnlySpan<byte> value)
        {
            _data.AddRange(value.ToArray());
            return this;
        }

        public byte[] ToArray()
        {
            return _data.ToArray();
        }
    }
}
