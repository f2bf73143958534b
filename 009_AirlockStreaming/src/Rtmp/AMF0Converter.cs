/*
 * Encodes and decodes AMF0 values for RTMP command and data messages. On the write side, Value
 * dispatches on runtime type. Objects and ECMA arrays are written as name/value pairs closed by an
 * empty name and the end marker, and unrecognised types are reflected into an Object.
 * DeserializeProperty reads one value at a moving offset and recurses into MessageObject and
 * object[]; reading past the payload end throws RTMPException. MessageObject.Convert then maps a
 * decoded object onto typed classes such as ResultInformation by member name.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Reflection;
using System.Text;

namespace Airlock.Streaming.Rtmp
{
    /// <summary>
    /// An AMF0 object or ECMA array read off the wire: its properties by name.
    /// </summary>
    internal class MessageObject
    {
        /// <summary>
        /// A property name repeated in the payload keeps the last value, since ReadObject assigns
        /// by key.
        /// </summary>
        public Dictionary<string, object?> KeyValues { get; } = new();

        /// <summary>Copies the properties onto the same-named public properties or fields of a new T.</summary>
        public T Convert<T>() where T : new()
        {
            var target = new T();
            foreach (var kv in KeyValues)
            {
                // Matching is by exact, case-sensitive name, so target members use the wire's
                // names as they stand; keys with no matching member are skipped.
                var property = typeof(T).GetProperty(kv.Key, BindingFlags.Public | BindingFlags.Instance);
                if (property is { CanWrite: true })
                {
                    property.SetValue(target, ConvertValue(kv.Value, property.PropertyType));
                    continue;
                }
                var field = typeof(T).GetField(kv.Key, BindingFlags.Public | BindingFlags.Instance);
                field?.SetValue(target, ConvertValue(kv.Value, field.FieldType));
            }
            return target;
        }

        private static object? ConvertValue(object? value, Type type)
        {
            // Example: a decoded double 3.0 for an int property becomes 3 through ChangeType,
            // while the string "abc" for a double property fails and yields 0.
            if (value == null || type.IsInstanceOfType(value)) return value;
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                return System.Convert.ChangeType(value, underlying, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
        }
    }

    /// <summary>
    /// AMF0 encoding (number, boolean, string, object, null, ECMA array, strict array) for RTMP
    /// commands and data messages.
    /// </summary>
    internal static class AMF0Converter
    {
        private const byte Number = 0x00, Boolean = 0x01, String = 0x02, Object = 0x03, Null = 0x05,
            Undefined = 0x06, EcmaArray = 0x08, ObjectEnd = 0x09, StrictArray = 0x0A, Date = 0x0B, LongString = 0x0C;

        /// <summary>A string value; long strings carry a 32-bit length.</summary>
        public static byte[] GetBytes(string value, bool longString)
        {
            var text = Encoding.UTF8.GetBytes(value);
            // The check is on UTF-8 bytes, not characters. Anything over 65 535 bytes needs the
            // 32-bit form, because the short form's length is 16 bits.
            if (longString || text.Length > ushort.MaxValue)
            {
                var b = new byte[5 + text.Length];
                b[0] = LongString;
                BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(1), (uint)text.Length);
                text.CopyTo(b, 5);
                return b;
            }
            var s = new byte[3 + text.Length];
            s[0] = String;
            BinaryPrimitives.WriteUInt16BigEndian(s.AsSpan(1), (ushort)text.Length);
            text.CopyTo(s, 3);
            return s;
        }

        public static byte[] GetBytes(double value)
        {
            var b = new byte[9];
            b[0] = Number;
            // Example: 1.0 encodes as 00 3F F0 00 00 00 00 00 00.
            BinaryPrimitives.WriteDoubleBigEndian(b.AsSpan(1), value);
            return b;
        }

        public static byte[] GetBytes(bool value) => [Boolean, (byte)(value ? 1 : 0)];

        /// <summary>An object from the public, non-null properties of <paramref name="value"/>; null for null.</summary>
        public static byte[] Serialize(object? value)
        {
            // Properties are gathered before fields, so a field with a property's name overwrites
            // it. Null members are left out rather than written as Null.
            if (value == null) return [Null];
            var properties = new Dictionary<string, object?>();
            foreach (var p in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var v = p.GetValue(value);
                if (v != null) properties[p.Name] = v;
            }
            foreach (var f in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var v = f.GetValue(value);
                if (v != null) properties[f.Name] = v;
            }
            return ObjectBytes(Object, properties);
        }

        /// <summary>A value, preceded by its property name (without marker) when one is given.</summary>
        public static byte[] SerializeProperty(string? name, object? value)
        {
            var bytes = new List<byte>();
            // Inside an object a name is a bare length-prefixed string with no String marker; with
            // a null name only the value is written.
            if (name != null) bytes.AddRange(Name(name));
            bytes.AddRange(Value(value));
            return bytes.ToArray();
        }

        /// <summary>
        /// Example: "app" becomes 00 03 61 70 70.
        /// </summary>
        private static byte[] Name(string name)
        {
            var text = Encoding.UTF8.GetBytes(name);
            var b = new byte[2 + text.Length];
            BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)text.Length);
            text.CopyTo(b, 2);
            return b;
        }

        /// <summary>
        /// A MessageObject is written as an Object, a string-keyed dictionary as an ECMA array, and
        /// a list as a strict array. Every numeric type is widened to double, and other objects
        /// fall through to reflection.
        /// </summary>
        private static byte[] Value(object? value) => value switch
        {
            null => [Null],
            string s => GetBytes(s, false),
            bool b => GetBytes(b),
            MessageObject m => ObjectBytes(Object, m.KeyValues),
            IDictionary<string, object?> d => ObjectBytes(EcmaArray, d),
            IList list => ArrayBytes(list),
            sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal
                => GetBytes(System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture)),
            _ => Serialize(value),
        };

        private static byte[] ArrayBytes(IList list)
        {
            // The four zero bytes reserve the element count, which is then written over them in
            // place.
            var bytes = new List<byte> { StrictArray, 0, 0, 0, 0 };
            BinaryPrimitives.WriteUInt32BigEndian(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(bytes)[1..], (uint)list.Count);
            foreach (var item in list) bytes.AddRange(Value(item));
            return bytes.ToArray();
        }

        /// <summary>
        /// Only ECMA arrays carry the 32-bit count. Example: {a: true} as an Object is 03 00 01 61
        /// 01 01 00 00 09.
        /// </summary>
        private static byte[] ObjectBytes(byte marker, IDictionary<string, object?> properties)
        {
            var bytes = new List<byte> { marker };
            if (marker == EcmaArray)
            {
                var count = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(count, (uint)properties.Count);
                bytes.AddRange(count);
            }
            foreach (var kv in properties)
            {
                bytes.AddRange(Name(kv.Key));
                bytes.AddRange(Value(kv.Value));
            }
            bytes.AddRange(new byte[] { 0, 0, ObjectEnd });
            return bytes.ToArray();
        }

        /// <summary>
        /// Reads one value at <paramref name="offset"/>: double, bool, string, MessageObject,
        /// object[] or DateTime; null for null/undefined or when the payload is used up.
        /// </summary>
        public static object? DeserializeProperty(byte[] payload, ref int offset)
        {
            // An exhausted payload returns the same null as an AMF0 Null or Undefined.
            if (payload == null || offset >= payload.Length) return null;
            // The offset moves past each value read, so repeated calls walk a command's arguments
            // in order.
            byte marker = payload[offset++];
            switch (marker)
            {
                case Number:
                    Require(payload, offset, 8);
                    offset += 8;
                    return BinaryPrimitives.ReadDoubleBigEndian(payload.AsSpan(offset - 8));
                case Boolean:
                    Require(payload, offset, 1);
                    return payload[offset++] != 0;
                case String:
                    return ReadString(payload, ref offset);
                case LongString:
                    {
                        Require(payload, offset, 4);
                        int len = (int)BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(offset));
                        offset += 4;
                        Require(payload, offset, len);
                        offset += len;
                        return Encoding.UTF8.GetString(payload, offset - len, len);
                    }
                case Object:
                    return ReadObject(payload, ref offset);
                case EcmaArray:
                    Require(payload, offset, 4);
                    // The ECMA array's count is skipped; the entries are read up to the end
                    // marker, as for an Object.
                    offset += 4;
                    return ReadObject(payload, ref offset);
                case StrictArray:
                    {
                        Require(payload, offset, 4);
                        int count = (int)BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(offset));
                        offset += 4;
                        var items = new object?[count];
                        for (int i = 0; i < count; i++) items[i] = DeserializeProperty(payload, ref offset);
                        return items;
                    }
                case Date:
                    {
                        Require(payload, offset, 10);
                        double ms = BinaryPrimitives.ReadDoubleBigEndian(payload.AsSpan(offset));
                        // The millisecond double is followed by a 2-byte time-zone field, which is
                        // skipped. The result counts from the UTC Unix epoch.
                        offset += 10;
                        return DateTime.UnixEpoch.AddMilliseconds(ms);
                    }
                case Null:
                case Undefined:
                    return null;
                default:
                    // Any other marker stops decoding with an RTMPException.
                    throw new RTMPException($"Unsupported AMF0 type 0x{marker:X2}");
            }
        }

        private static string ReadString(byte[] payload, ref int offset)
        {
            Require(payload, offset, 2);
            int len = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(offset));
            offset += 2;
            Require(payload, offset, len);
            offset += len;
            return Encoding.UTF8.GetString(payload, offset - len, len);
        }

        private static MessageObject ReadObject(byte[] payload, ref int offset)
        {
            var result = new MessageObject();
            while (true)
            {
                // Three bytes are needed on every pass: either the end sequence 00 00 09 or a name
                // length plus at least a value marker.
                Require(payload, offset, 3);
                if (payload[offset] == 0 && payload[offset + 1] == 0 && payload[offset + 2] == ObjectEnd)
                {
                    offset += 3;
                    return result;
                }
                string key = ReadString(payload, ref offset);
                result.KeyValues[key] = DeserializeProperty(payload, ref offset);
            }
        }

        /// <summary>
        /// Checking before each read turns a short payload into an RTMPException instead of an
        /// index error.
        /// </summary>
        private static void Require(byte[] payload, int offset, int count)
        {
            if (offset + count > payload.Length) throw new RTMPException("Truncated AMF0 value");
        }
    }

    /// <summary>The connect command object.</summary>
    internal class ConnectObject
    {
        /// <summary>
        /// Member names match the AMF0 property names Serialize writes from them. A null app or
        /// tcUrl is omitted from the object.
        /// </summary>
        public string? app { get; set; }
        public string? type { get; set; } = "nonprivate";
        public string? flashVer { get; set; } = "FMLE/3.0 (compatible; Airlock)";
        public string? tcUrl { get; set; }
    }

    /// <summary>The properties object of a server result (connect's _result).</summary>
    internal class ResultProperties
    {
        public string? fmsVer { get; set; }
        /// <summary>
        /// Declared as double because AMF0 numbers decode as double, so Convert assigns this one
        /// without conversion.
        /// </summary>
        public double capabilities { get; set; }
    }

    /// <summary>The information object of a server result or status message.</summary>
    internal class ResultInformation
    {
        public string? level { get; set; }
        public string? code { get; set; }
        public string? description { get; set; }
    }
}
