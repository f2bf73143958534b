namespace Airlock.Streaming.Rtmp
{
    public partial class RTMPSocket
    {
        /// <summary>FLV SoundFormat values (audiocodecid in onMetaData).</summary>
        public enum AudioCodec
        {
            PCM = 0,
            MP3 = 2,
            AAC = 10,
        }
    }
}
