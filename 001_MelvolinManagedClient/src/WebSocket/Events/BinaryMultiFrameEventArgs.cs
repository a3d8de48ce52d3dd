/*
 * Event data for one fragment of a binary message, flagging whether it is the final fragment.
 */
namespace Melvolin.ManagedClient.WebSocket.Events
{
    internal class BinaryMultiFrameEventArgs : BinaryFrameEventArgs
    {
        public BinaryMultiFrameEventArgs(byte[] payload, bool isLastFrame ) : base( payload )
        {
            IsLastFrame = isLastFrame;
        }

        public bool IsLastFrame { get; }
    }
}
