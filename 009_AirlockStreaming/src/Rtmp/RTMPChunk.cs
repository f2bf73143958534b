using System.Buffers.Binary;

namespace Airlock.Streaming.Rtmp
{
    /// <summary>
    /// The chunk message header: its format (0 = full, 1 = no stream id, 2 = timestamp delta only,
    /// 3 = none) as read from the basic header.
    /// </summary>
    internal class RTMPMessageHeader
    {
        public byte Format { get; set; }
    }

    /// <summary>
    /// One RTMP message on a chunk stream. Outgoing messages are written with a full (format 0)
    /// header and split into format 3 continuation chunks at the chunk size; incoming chunks are
    /// read header first and completed from the chunk stream's previous message.
    /// </summary>
    internal class RTMPChunk
    {
        public uint ChunkStream { get; set; }
        public RTMPMessageHeader MessageHeader { get; set; } = new();
        public uint TimeStamp { get; set; }
        /// <summary>Timestamp delta read from a format 1 or 2 header.</summary>
        public uint TimeStampDelta { get; set; }
        public uint MessageLength { get; set; }
        public byte MessageTypeId { get; set; }
        public uint MessageStreamId { get; set; }
        public byte[] Payload { get; set; } = [];

        /// <summary>The message as chunks of at most <paramref name="maxChunkSize"/> payload bytes.</summary>
        public byte[] GetBytes(int maxChunkSize)
        {
            var bytes = new List<byte>(Payload.Length + 16);
            bool extended = TimeStamp >= 0xFFFFFF;
            bytes.AddRange(BasicHeader(0));
            var header = new byte[11];
            WriteUInt24(header, 0, extended ? 0xFFFFFF : TimeStamp);
            WriteUInt24(header, 3, (uint)Payload.Length);
            header[6] = MessageTypeId;
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(7), MessageStreamId);
            bytes.AddRange(header);
            if (extended) bytes.AddRange(BigEndian(TimeStamp));

            for (int offset = 0; offset < Payload.Length; offset += maxChunkSize)
            {
                if (offset > 0)
                {
                    bytes.AddRange(BasicHeader(3));
                    if (extended) bytes.AddRange(BigEndian(TimeStamp));
                }
                bytes.AddRange(Payload.AsSpan(offset, Math.Min(maxChunkSize, Payload.Length - offset)).ToArray());
            }
            return bytes.ToArray();
        }

        private byte[] BasicHeader(int format)
        {
            if (ChunkStream < 64) return [(byte)((format << 6) | (int)ChunkStream)];
            if (ChunkStream < 320) return [(byte)(format << 6), (byte)(ChunkStream - 64)];
            uint id = ChunkStream - 64;
            return [(byte)((format << 6) | 1), (byte)id, (byte)(id >> 8)];
        }

        private static byte[] BigEndian(uint value)
        {
            var b = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(b, value);
            return b;
        }

        private static void WriteUInt24(byte[] dst, int offset, uint value)
        {
            dst[offset] = (byte)(value >> 16);
            dst[offset + 1] = (byte)(value >> 8);
            dst[offset + 2] = (byte)value;
        }

        private static uint ReadUInt24(byte[] src, int offset)
            => (uint)(src[offset] << 16 | src[offset + 1] << 8 | src[offset + 2]);

        /// <summary>
        /// Reads a chunk's basic and message headers at <paramref name="offset"/>, leaving the
        /// offset on the chunk's payload.
        /// </summary>
        public static RTMPChunk FromBytes(byte[] buffer, ref int offset, int length)
        {
            Require(offset, 1, length);
            var chunk = new RTMPChunk();
            byte first = buffer[offset++];
            byte format = (byte)(first >> 6);
            chunk.MessageHeader.Format = format;
            uint csid = (uint)(first & 0x3F);
            if (csid == 0)
            {
                Require(offset, 1, length);
                csid = 64u + buffer[offset++];
            }
            else if (csid == 1)
            {
                Require(offset, 2, length);
                csid = 64u + buffer[offset] + (uint)(buffer[offset + 1] << 8);
                offset += 2;
            }
            chunk.ChunkStream = csid;

            uint time = 0;
            switch (format)
            {
                case 0:
                    Require(offset, 11, length);
                    time = ReadUInt24(buffer, offset);
                    chunk.MessageLength = ReadUInt24(buffer, offset + 3);
                    chunk.MessageTypeId = buffer[offset + 6];
                    chunk.MessageStreamId = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset + 7));
                    offset += 11;
                    break;
                case 1:
                    Require(offset, 7, length);
                    time = ReadUInt24(buffer, offset);
                    chunk.MessageLength = ReadUInt24(buffer, offset + 3);
                    chunk.MessageTypeId = buffer[offset + 6];
                    offset += 7;
                    break;
                case 2:
                    Require(offset, 3, length);
                    time = ReadUInt24(buffer, offset);
                    offset += 3;
                    break;
            }
            if (format < 3 && time == 0xFFFFFF)
            {
                Require(offset, 4, length);
                time = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset));
                offset += 4;
            }
            if (format == 0) chunk.TimeStamp = time;
            else chunk.TimeStampDelta = time;
            return chunk;
        }

        private static void Require(int offset, int count, int length)
        {
            if (offset + count > length) throw new RTMPException("Truncated chunk header");
        }
    }

    /// <summary>
    /// One chunk stream. On the sending side it queues messages and wakes the send loop; on the
    /// receiving side it remembers the last message header so later chunks can omit fields, and
    /// assembles each message from its chunks.
    /// </summary>
    internal class RTMPChunkStream
    {
        private readonly Queue<RTMPChunk> queue = new();
        private readonly AutoResetEvent? signal;
        private RTMPChunk? last;
        private RTMPChunk? message;
        private int messageReceived;

        public RTMPChunkStream(uint id, AutoResetEvent signal)
        {
            Id = id;
            this.signal = signal;
        }

        /// <summary>Starts a received chunk stream from its first (format 0) chunk.</summary>
        public RTMPChunkStream(RTMPChunk first)
        {
            Id = first.ChunkStream;
            last = first;
        }

        public uint Id { get; }

        public int Count
        {
            get { lock (queue) return queue.Count; }
        }

        public void Enqueue(RTMPChunk chunk, bool signalSocket)
        {
            chunk.ChunkStream = Id;
            lock (queue) queue.Enqueue(chunk);
            if (signalSocket) signal?.Set();
        }

        public RTMPChunk? Dequeue()
        {
            lock (queue) return queue.TryDequeue(out var chunk) ? chunk : null;
        }

        public void Clear()
        {
            lock (queue) queue.Clear();
        }

        /// <summary>Fills the fields a compressed header left out from the previous chunk.</summary>
        public void ProcessRx(RTMPChunk chunk)
        {
            if (last != null)
            {
                switch (chunk.MessageHeader.Format)
                {
                    case 1:
                        chunk.MessageStreamId = last.MessageStreamId;
                        chunk.TimeStamp = last.TimeStamp + chunk.TimeStampDelta;
                        break;
                    case 2:
                        chunk.MessageStreamId = last.MessageStreamId;
                        chunk.MessageLength = last.MessageLength;
                        chunk.MessageTypeId = last.MessageTypeId;
                        chunk.TimeStamp = last.TimeStamp + chunk.TimeStampDelta;
                        break;
                    case 3:
                        chunk.MessageStreamId = last.MessageStreamId;
                        chunk.MessageLength = last.MessageLength;
                        chunk.MessageTypeId = last.MessageTypeId;
                        chunk.TimeStampDelta = last.TimeStampDelta;
                        // A chunk continuing the message in progress keeps the message's timestamp.
                        chunk.TimeStamp = last.TimeStamp + (Continues(chunk) ? 0 : last.TimeStampDelta);
                        break;
                }
            }
            last = chunk;
        }

        /// <summary>
        /// The payload bytes a received chunk carries: the rest of its message, at most
        /// <paramref name="maxChunkSize"/>. It reads only what the chunk's own header carries, so
        /// it can be asked before ProcessRx.
        /// </summary>
        public int PayloadLength(RTMPChunk chunk, int maxChunkSize)
        {
            uint messageLength = chunk.MessageHeader.Format < 2 ? chunk.MessageLength : last!.MessageLength;
            return Math.Min(maxChunkSize, (int)messageLength - (Continues(chunk) ? messageReceived : 0));
        }

        /// <summary>
        /// Adds a received chunk's payload to its message, which the chunk starts unless it is a
        /// format 3 chunk continuing the message in progress. Returns the message once complete.
        /// </summary>
        public RTMPChunk? AddPayload(RTMPChunk chunk, byte[] buffer, ref int offset, int length)
        {
            if (!Continues(chunk))
            {
                message = chunk;
                message.Payload = new byte[chunk.MessageLength];
                messageReceived = 0;
            }
            Buffer.BlockCopy(buffer, offset, message!.Payload, messageReceived, length);
            offset += length;
            messageReceived += length;
            if (messageReceived < message.Payload.Length) return null;
            var complete = message;
            message = null;
            return complete;
        }

        private bool Continues(RTMPChunk chunk) => message != null && chunk.MessageHeader.Format == 3;
    }

    /// <summary>A protocol error on an RTMP connection.</summary>
    internal class RTMPException : Exception
    {
        public RTMPException(string message) : base(message) { }
    }

    /// <summary>The RTMP handshake failed.</summary>
    internal class HandShakeException : Exception
    {
        public HandShakeException(string message, Exception? inner) : base(message, inner) { }
    }

    /// <summary>
    /// An <see cref="IAsyncResult"/> completed once by its producer with a value or an exception;
    /// the callback runs on completion and <see cref="EndInvoke"/> waits for it.
    /// </summary>
    internal class AsyncResult<T> : IAsyncResult
    {
        private readonly AsyncCallback? callback;
        private readonly ManualResetEvent done = new(false);
        private T? result;
        private Exception? exception;
        private int completed;

        public AsyncResult(AsyncCallback? callback, object? state)
        {
            this.callback = callback;
            AsyncState = state;
        }

        public object? AsyncState { get; }
        public WaitHandle AsyncWaitHandle => done;
        public bool CompletedSynchronously => false;
        public bool IsCompleted => Volatile.Read(ref completed) != 0;

        /// <summary>Completes the operation; later calls are ignored.</summary>
        public void SetAsCompleted(T? value, Exception? error)
        {
            if (Interlocked.Exchange(ref completed, 1) != 0) return;
            result = value;
            exception = error;
            done.Set();
            callback?.Invoke(this);
        }

        public T EndInvoke()
        {
            done.WaitOne();
            if (exception != null) throw exception;
            return result!;
        }
    }
}
