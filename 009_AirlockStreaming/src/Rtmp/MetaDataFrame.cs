/*
 * Builds an AMF0 data-message payload: an optional "@setDataFrame" string, the "onMetaData"
 * string, then the metaData dictionary written as one property.
 */
using System.Collections.Generic;

namespace Airlock.Streaming.Rtmp
{
    /// <summary>
    /// onMetaData data message, optionally wrapped in @setDataFrame.
    /// </summary>
    internal class metaDataFrame : RTMPMessage
    {
        public bool includesetHeader { get; set; }

        public Dictionary<string, object> metaData = new Dictionary<string, object>();

        internal override byte[] Serialize()
        {
            List<byte> bytes = new List<byte>();
            // When includesetHeader is false the payload begins directly with "onMetaData".
            if (includesetHeader)
            {
                bytes.AddRange(AMF0Converter.GetBytes("@setDataFrame", false));
            }
            bytes.AddRange(AMF0Converter.GetBytes("onMetaData", false));
            bytes.AddRange(AMF0Converter.SerializeProperty(null, metaData));
            return bytes.ToArray();
        }
    }
}
