/*
 * Defines the AMF0 command messages exchanged over RTMP and their wire layout: each payload starts
 * with the command name string and the transaction id as a number, followed by command-specific
 * fields. Command.Deserialize reads those two leading fields and dispatches on the name to a
 * subclass's static Deserialize, which continues from the same offset. The server replies
 * (_result, _error, onFCPublish, onFCUnpublish, onStatus) reuse serverMessage parsing and copy its
 * fields into their own type, so the runtime type, and with it the default command name, matches
 * the wire name. Each Serialize calls base.Serialize and then appends its own fields.
 */
using System.Collections.Generic;
using System.Linq;

namespace Airlock.Streaming.Rtmp
{
    /// <summary>
    /// RTMP AMF0 command. The command name defaults to the class name.
    /// </summary>
    internal class Command : RTMPMessage
    {
        /// <summary>
        /// Null until assigned; the getter then falls back to the runtime class name, so each
        /// subclass here sends its own class name, e.g. an instance of connect sends "connect".
        /// </summary>
        private string commandName;
        public string CommandName
        {
            get => commandName ?? GetType().Name;
            set => commandName = value;
        }

        /// <summary>
        /// Sent as an AMF0 number (a double) by Serialize and truncated back to int by Deserialize.
        /// </summary>
        public int TransactionID { get; set; }

        /// <summary>
        /// Base layout shared by every subclass here: name first, then transaction id; subclasses
        /// append their own fields after calling this.
        /// </summary>
        internal override byte[] Serialize()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(AMF0Converter.GetBytes(CommandName, false));
            bytes.AddRange(AMF0Converter.GetBytes((double)TransactionID));
            return bytes.ToArray();
        }

        /// <summary>
        /// Reads a command from an AMF0 payload. Returns null for unknown commands.
        /// </summary>
        internal static Command Deserialize(byte[] payload, ref int offset)
        {
            // DeserializeProperty advances offset past each field it reads, so the name must be
            // read before the transaction id and before any subclass fields.
            object nameField = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (nameField == null)
            {
                throw new RTMPException("Failed to deserialize command name");
            }
            // An exact type check: a first field that is not a string makes the whole payload fail
            // with an exception rather than a null result.
            if (nameField.GetType() != typeof(string))
            {
                throw new RTMPException("Expected first command field to be string");
            }
            string name = (string)nameField;

            object transactionField = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (transactionField == null)
            {
                throw new RTMPException("Failed to deserialize command transaction id");
            }
            if (transactionField.GetType() != typeof(double))
            {
                throw new RTMPException("Expected second command field to be number");
            }
            // Truncating cast: 4.0 becomes 4, and a fractional value such as 2.7 becomes 2.
            int transactionId = (int)(double)transactionField;

            // Matching is ordinal and case-sensitive. Any other name, including those of
            // createStream, deleteStream, FCPublish, FCUnpublish and publish, falls to default and
            // returns null, so callers must handle a null result.
            switch (name)
            {
                case "_error":
                    return _error.Deserialize(payload, ref offset, transactionId);
                // connect receives offset by value and no transaction id: the caller's offset
                // stays just after the transaction id, and the result keeps TransactionID 1 from
                // its constructor.
                case "connect":
                    return connect.Deserialize(payload, offset);
                case "_result":
                    return _result.Deserialize(payload, ref offset, transactionId);
                case "releaseStream":
                    return releaseStream.Deserialize(payload, ref offset, transactionId);
                case "onFCPublish":
                    return onFCPublish.Deserialize(payload, ref offset, transactionId);
                case "onFCUnpublish":
                    return onFCUnpublish.Deserialize(payload, ref offset, transactionId);
                case "onStatus":
                    return onStatus.Deserialize(payload, ref offset, transactionId);
                default:
                    return null;
            }
        }
    }

    internal class connect : Command
    {
        public connect()
        {
            // Every new connect starts with transaction id 1, including one built by Deserialize,
            // which does not overwrite it.
            TransactionID = 1;
        }

        public ConnectObject CommandObject { get; set; }

        /// <summary>
        /// Reads the command object from a local copy of the offset; the value is cast to
        /// MessageObject and converted to ConnectObject.
        /// </summary>
        internal static connect Deserialize(byte[] payload, int offset)
        {
            return new connect
            {
                CommandObject = ((MessageObject)AMF0Converter.DeserializeProperty(payload, ref offset)).Convert<ConnectObject>()
            };
        }

        /// <summary>
        /// Appends the command object after the name and transaction id.
        /// </summary>
        internal override byte[] Serialize()
        {
            List<byte> bytes = base.Serialize().ToList();
            bytes.AddRange(AMF0Converter.Serialize(CommandObject));
            return bytes.ToArray();
        }
    }

    internal class createStream : Command
    {
        /// <summary>
        /// Reads and discards the command-object field and ignores transactionId, so the result
        /// keeps the default TransactionID of 0.
        /// </summary>
        internal static createStream Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            AMF0Converter.DeserializeProperty(payload, ref offset);
            return new createStream();
        }

        /// <summary>
        /// Writes Serialize(null) in the command-object slot; no further arguments follow it.
        /// </summary>
        internal override byte[] Serialize()
        {
            List<byte> bytes = base.Serialize().ToList();
            bytes.AddRange(AMF0Converter.Serialize(null));
            return bytes.ToArray();
        }
    }

    internal class deleteStream : Command
    {
        public uint StreamId { get; set; }

        /// <summary>
        /// Only the command-object field is consumed; the stream id that Serialize writes is not
        /// read back, so StreamId and TransactionID stay 0.
        /// </summary>
        internal static deleteStream Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            AMF0Converter.DeserializeProperty(payload, ref offset);
            return new deleteStream();
        }

        internal override byte[] Serialize()
        {
            List<byte> bytes = base.Serialize().ToList();
            bytes.AddRange(AMF0Converter.Serialize(null));
            // The stream id goes on the wire as an AMF0 number, after the null command-object
            // slot.
            bytes.AddRange(AMF0Converter.GetBytes((double)StreamId));
            return bytes.ToArray();
        }
    }

    /// <summary>
    /// Server response carrying a properties object and an information value.
    /// </summary>
    internal class serverMessage : Command
    {
        /// <summary>
        /// Null when the first field deserializes to null, because Deserialize applies Convert
        /// through the null-conditional operator.
        /// </summary>
        public ResultProperties Properties { get; set; }

        /// <summary>
        /// Holds whatever the second field deserializes to; the onFCPublish, onFCUnpublish and
        /// onStatus parsers replace it with a converted ResultInformation.
        /// </summary>
        public object Information { get; set; }

        /// <summary>
        /// Reads exactly two fields after the transaction id: the properties object, then the
        /// information value.
        /// </summary>
        internal static serverMessage Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            return new serverMessage
            {
                TransactionID = transactionId,
                Properties = ((MessageObject)AMF0Converter.DeserializeProperty(payload, ref offset))?.Convert<ResultProperties>(),
                Information = AMF0Converter.DeserializeProperty(payload, ref offset)
            };
        }

        internal override byte[] Serialize()
        {
            List<byte> bytes = base.Serialize().ToList();
            bytes.AddRange(AMF0Converter.Serialize(Properties));
            // Information is written through SerializeProperty with a null name, right after the
            // properties.
            bytes.AddRange(AMF0Converter.SerializeProperty(null, Information));
            return bytes.ToArray();
        }
    }

    internal class _result : serverMessage
    {
        /// <summary>
        /// Parses through serverMessage and copies the fields into a new _result, so the caller
        /// gets a _result whose default CommandName is "_result"; _error and the onFCPublish,
        /// onFCUnpublish and onStatus parsers follow the same pattern.
        /// </summary>
        internal static new _result Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            serverMessage message = serverMessage.Deserialize(payload, ref offset, transactionId);
            return new _result
            {
                TransactionID = transactionId,
                Properties = message.Properties,
                Information = message.Information
            };
        }
    }

    internal class _error : serverMessage
    {
        internal static new _error Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            serverMessage message = serverMessage.Deserialize(payload, ref offset, transactionId);
            return new _error
            {
                TransactionID = transactionId,
                Properties = message.Properties,
                Information = message.Information
            };
        }
    }

    internal class onFCPublish : serverMessage
    {
        /// <summary>
        /// Deserialize already stores a ResultInformation, which the as-test returns directly; a
        /// MessageObject assigned by other code is converted on every read, and any other non-null
        /// type makes the cast throw InvalidCastException.
        /// </summary>
        public ResultInformation InformationObj
        {
            get
            {
                if (Information != null)
                {
                    return Information as ResultInformation ?? ((MessageObject)Information).Convert<ResultInformation>();
                }
                return null;
            }
        }

        internal static new onFCPublish Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            // Unlike serverMessage, the information value is converted to ResultInformation here;
            // a null information value stays null.
            serverMessage message = serverMessage.Deserialize(payload, ref offset, transactionId);
            return new onFCPublish
            {
                TransactionID = transactionId,
                Properties = message.Properties,
                Information = message.Information == null ? null : ((MessageObject)message.Information).Convert<ResultInformation>()
            };
        }
    }

    internal class onFCUnpublish : serverMessage
    {
        /// <summary>
        /// Same lookup as onFCPublish.InformationObj: a stored ResultInformation is returned as is,
        /// a MessageObject is converted on each read.
        /// </summary>
        public ResultInformation InformationObj
        {
            get
            {
                if (Information != null)
                {
                    return Information as ResultInformation ?? ((MessageObject)Information).Convert<ResultInformation>();
                }
                return null;
            }
        }

        internal static new onFCUnpublish Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            serverMessage message = serverMessage.Deserialize(payload, ref offset, transactionId);
            return new onFCUnpublish
            {
                TransactionID = transactionId,
                Properties = message.Properties,
                Information = message.Information == null ? null : ((MessageObject)message.Information).Convert<ResultInformation>()
            };
        }
    }

    internal class onStatus : serverMessage
    {
        /// <summary>
        /// Direct cast: returns null for null Information and throws InvalidCastException if
        /// Information holds anything but a ResultInformation, such as an unconverted
        /// MessageObject.
        /// </summary>
        public ResultInformation InformationObj => (ResultInformation)Information;

        internal static new onStatus Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            serverMessage message = serverMessage.Deserialize(payload, ref offset, transactionId);
            return new onStatus
            {
                TransactionID = transactionId,
                Properties = message.Properties,
                Information = message.Information == null ? null : ((MessageObject)message.Information).Convert<ResultInformation>()
            };
        }
    }

    internal class releaseStream : Command
    {
        public string PlayPath { get; set; }

        /// <summary>
        /// Wire layout: name, transaction id, the null command-object slot, then the play path
        /// string.
        /// </summary>
        internal override byte[] Serialize()
        {
            List<byte> bytes = base.Serialize().ToList();
            bytes.AddRange(AMF0Converter.Serialize(null));
            bytes.AddRange(AMF0Converter.GetBytes(PlayPath, false));
            return bytes.ToArray();
        }

        internal static releaseStream Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            // Discards the command-object field, then requires the next field, the play path, to
            // be a string.
            AMF0Converter.DeserializeProperty(payload, ref offset);
            object playPath = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (playPath.GetType() != typeof(string))
            {
                throw new RTMPException("releaseStream Playpath object not string");
            }
            return new releaseStream { TransactionID = transactionId, PlayPath = (string)playPath };
        }
    }

    /// <summary>
    /// Same layout and parsing as releaseStream, differing only in the command name and the error
    /// message.
    /// </summary>
    internal class FCUnpublish : Command
    {
        public string PlayPath { get; set; }

        internal override byte[] Serialize()
        {
            List<byte> bytes = base.Serialize().ToList();
            bytes.AddRange(AMF0Converter.Serialize(null));
            bytes.AddRange(AMF0Converter.GetBytes(PlayPath, false));
            return bytes.ToArray();
        }

        internal static FCUnpublish Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            AMF0Converter.DeserializeProperty(payload, ref offset);
            object playPath = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (playPath.GetType() != typeof(string))
            {
                throw new RTMPException("FCUnpublish Playpath object not string");
            }
            return new FCUnpublish { TransactionID = transactionId, PlayPath = (string)playPath };
        }
    }

    /// <summary>
    /// Same layout and parsing as releaseStream, differing only in the command name and the error
    /// message.
    /// </summary>
    internal class FCPublish : Command
    {
        public string PlayPath { get; set; }

        internal override byte[] Serialize()
        {
            List<byte> bytes = base.Serialize().ToList();
            bytes.AddRange(AMF0Converter.Serialize(null));
            bytes.AddRange(AMF0Converter.GetBytes(PlayPath, false));
            return bytes.ToArray();
        }

        internal static FCPublish Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            AMF0Converter.DeserializeProperty(payload, ref offset);
            object playPath = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (playPath.GetType() != typeof(string))
            {
                throw new RTMPException("FCPublish Playpath object not string");
            }
            return new FCPublish { TransactionID = transactionId, PlayPath = (string)playPath };
        }
    }

    internal class publish : Command
    {
        public string PlayPath { get; set; }

        internal override byte[] Serialize()
        {
            List<byte> bytes = base.Serialize().ToList();
            bytes.AddRange(AMF0Converter.Serialize(null));
            bytes.AddRange(AMF0Converter.GetBytes(PlayPath, false));
            // The third argument is always the fixed string "live".
            bytes.AddRange(AMF0Converter.GetBytes("live", false));
            return bytes.ToArray();
        }

        internal static publish Deserialize(byte[] payload, ref int offset, int transactionId)
        {
            AMF0Converter.DeserializeProperty(payload, ref offset);
            object playPath = AMF0Converter.DeserializeProperty(payload, ref offset);
            if (playPath.GetType() != typeof(string))
            {
                throw new RTMPException("Publish Playpath object not string");
            }
            // Consumes the trailing third argument without keeping it, leaving offset after the
            // whole command.
            AMF0Converter.DeserializeProperty(payload, ref offset);
            return new publish { TransactionID = transactionId, PlayPath = (string)playPath };
        }
    }
}
