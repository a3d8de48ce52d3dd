/*
 * Extends the search request with search request parameter bytes after the 14-byte base message.
 * The parameters are kept as a raw array with a fixed default. Parsing replaces that array with
 * whatever follows offset 14, and writing copies it back to the same place. The default total
 * length is 14 plus the current array length, and it is evaluated while the base constructor runs.
 */
namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// 7.8.3   Search Request Extended
    /// </summary>
    internal class SearchRequestExtended : SearchRequest
    {
        //SRP type of: Search Request Parameter - see 7.8.4
        //SRP Length 0x04
        //SRP ServiceId = 0x01 
        //SRP Version   = 0x01 Authentication
        //SRP Length 0x08
        //SRP ServiceId = 0x06 
        //SRP Version   = 0x07 Security

        private byte[] _srpData = {0x08, 0x04, 0x01, 0x02, 0x08, 0x06, 0x07, 0x00};

        public SearchRequestExtended() : base(ServiceTypeId.SearchRequestExtended)
        {
        }

        public byte[] SrpData
        {
            get { return _srpData; }
            private set { _srpData = value; }
        }

        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            // base.GetDefaultTotalLength() is SearchRequest's fixed 14, not this override. A
            // 22-byte datagram yields 8 parameter bytes and a 14-byte one yields none. IsOfType
            // requires at least 14 bytes, which keeps the array size from going negative.
            SrpData = new byte[data.Length - base.GetDefaultTotalLength()];
            if (SrpData.Length != 0)
            {
                System.Array.Copy(data, base.GetDefaultTotalLength(), SrpData, 0, SrpData.Length);
            }
        }

        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            if (SrpData.Length != 0)
            {
                // Writes from offset 14, so the target must hold 14 + SrpData.Length bytes.
                System.Array.Copy(SrpData, 0, data, base.GetDefaultTotalLength(), SrpData.Length);
            }
        }

        public new static bool IsOfType(byte[] data)
        {
            return data.Length >= 14 && IsValidHeader(data) && MakeUShort(data, 2) == (ushort)ServiceTypeId.SearchRequestExtended;
        }

        protected override int GetDefaultTotalLength()
        {
            // With the 8-byte default array this gives 14 + 8 = 22, which becomes the initial
            // TotalLength.
            return base.GetDefaultTotalLength() + (SrpData != null ? SrpData.Length : 0);
        }
    }
}
