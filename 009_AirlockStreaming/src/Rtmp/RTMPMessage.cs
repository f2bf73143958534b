namespace Airlock.Streaming.Rtmp
{
    /// <summary>
    /// Base RTMP message with an AMF0 payload.
    /// </summary>
    internal class RTMPMessage
    {
        internal virtual byte[] Serialize()
        {
            // The base message has no payload.
            return new byte[0];
        }
    }
}
