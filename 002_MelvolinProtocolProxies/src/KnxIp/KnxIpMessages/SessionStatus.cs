namespace Melvolin.ProtocolProxies.KnxIp.KnxIpMessages
{
    /// <summary>
    /// Secure session status response
    /// </summary>
    internal class SessionStatus : Header
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SessionStatus"/> class.
        /// </summary>
        public SessionStatus()
            : base(ServiceTypeId.SessionStatus)
        {
        }

        #region Header Overrides

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
        public byte Status { get; set; }

        #endregion

        #region Private Members

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return string.Format("SessionStatus Status #{0}", Status);
        }

        /// <summary>
        /// Gets the default total length.
        /// </summary>
        /// <returns></returns>
        protected override int GetDefaultTotalLength()
        {
            // The body is two bytes: the status byte and one more byte that this class neither
            // reads nor writes.
            return Length + 2;
        }

        /// <summary>
        /// Froms the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        public override void FromByteArray(byte[] data)
        {
            base.FromByteArray(data);
            // The status is the first byte after the header. The second body byte is ignored.
            Status = data[Length];
        }

        /// <summary>
        /// Tos the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        public override void ToByteArray(byte[] data)
        {
            base.ToByteArray(data);
            data[Length] = Status;
        }

        #endregion

        #region Static Members

        /// <summary>
        /// Determines whether data is of the specified type (matches ServiceTypeId).
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public static bool IsOfType(byte[] data)
        {
            // The length must match exactly, so a status message with extra trailing bytes is not
            // recognised.
            return data.Length == Length + 2
                && IsValidHeader(data)
                && MakeUShort(data, 2) == (ushort)ServiceTypeId.SessionStatus;
        }

        #endregion
    }
}
