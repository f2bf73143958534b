/*
 * Publishes an audio stream to an RTMP server over one TcpClient and reports its health for
 * monitoring. Connect runs a nested handshake object that exchanges C0, C1 and C2 and hands back
 * the open socket, after which HandShakeEnded starts a read callback chain and a dedicated send
 * thread. Outgoing messages are queued on three chunk streams (2 for control, 3 for commands, 4
 * for publish and media) that share one AutoResetEvent, and that event wakes the send thread.
 * Incoming chunks are reassembled per chunk stream and drive a state machine from connect through
 * releaseStream, FCPublish and createStream to publish and publishing. Disconnect and Reconnect
 * unwind that state and can reschedule Connect on a timer, while errors feed a bounded queue that
 * the monitoring members read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Airlock.Streaming.Aac;
using NAudio.Wave;
using Airlock.Streaming;

namespace Airlock.Streaming.Rtmp
{
    public partial class RTMPSocket : IHasMonitoringStatus
    {
        public int Id { get; set; } = -1;
        /// <summary>
        /// Appears in log prefixes and in the monitoring status.
        /// </summary>
        public string Name { get; set; } = "";
        public string Host { get; set; } = "";
        /// <summary>
        /// Defaults to 1935, the standard RTMP port, and is used both to open the handshake socket
        /// and in the tcUrl sent with connect.
        /// </summary>
        public int Port { get; set; } = 1935;
        /// <summary>
        /// Sent as the app field of connect and as the path of tcUrl, with any auth query appended
        /// to both.
        /// </summary>
        public string PublishPath { get; set; } = "";
        /// <summary>
        /// The play path named in releaseStream, FCPublish, publish and FCUnpublish.
        /// </summary>
        public string StreamName { get; set; } = "";
        /// <summary>
        /// Username and Password take part in the adobe auth flow: Username goes into the connect
        /// query, and both feed the MD5 in GenerateAuthHash.
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// String pairs sent by SendMetadata. Connect swaps in a fresh empty dictionary, and
        /// SendMetadata locks the current instance while reading it.
        /// </summary>
        public Dictionary<string, string> Metadata { get; internal set; } = new();
        /// <summary>
        /// Merged into the metadata frame only when SendMetadata is asked for the set header, as on
        /// NetStream.Publish.Start. Metadata keys of the same name win because they are written
        /// afterwards.
        /// </summary>
        public Dictionary<string, object> CodecMetaData { get; set; } = new();
        /// <summary>
        /// The newest entry comes first, each formatted as an ISO 8601 round-trip timestamp, key
        /// and value, with at most MaxMetadataHistory (10) lines.
        /// </summary>
        public IReadOnlyList<string> MetadataHistory => _metadataHistory.Reverse()
            .Select(m => $"{m.Timestamp:O} - {m.Key} = {m.Value}").ToList();

        /// <summary>
        /// The pair written last by the most recent SendMetadata call that had any entries. It is
        /// null until then and again after ResetMonitoring.
        /// </summary>
        public (string Key, string Value)? LastMetadataSet { get; private set; }

        /// <summary>
        /// Reads return the field without the lock; only assignments go through _stateLock.
        /// </summary>
        public ClientState State
        {
            get => state;
            private set
            {
                // The timestamps are recorded and StateChanged is raised inside _stateLock, so
                // handlers run while the lock is held and concurrent assignments are serialized.
                lock (_stateLock)
                {
                    state = value;

                    // Entering READY and then PUBLISHING sets the connect time twice, so
                    // ConnectedDuration counts from the later of the two.
                    if (value == ClientState.STATE_PUBLISHING || value == ClientState.STATE_READY)
                    {
                        _connectedAtUtc = DateTime.UtcNow;
                    }

                    // Only STOPPED records a disconnect time; DELETING does not.
                    if (value == ClientState.STATE_STOPPED)
                    {
                        _disconnectedAtUtc = DateTime.UtcNow;
                    }

                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Caps both the metadata history and RecentErrors. It is also passed to Reconnect in
        /// several places as the 10-second delay.
        /// </summary>
        private const int MaxMetadataHistory = 10;

        private readonly Queue<(string Key, string Value, DateTime Timestamp)> _metadataHistory = new();

        /// <summary>
        /// While READY or PUBLISHING, this is the time since the last such transition. After a stop
        /// it is the span from that transition to the stop, and it is null before the first
        /// connection. Example: connected at 12:00:00 and stopped at 12:05:00 gives five minutes
        /// until the next connection.
        /// </summary>
        public TimeSpan? ConnectedDuration
        {
            get
            {
                if (!_connectedAtUtc.HasValue)
                {
                    return null;
                }

                if (State == ClientState.STATE_PUBLISHING || State == ClientState.STATE_READY)
                {
                    return DateTime.UtcNow - _connectedAtUtc.Value;
                }

                // Between a stop and the next READY, this still returns the previous session's
                // length.
                return _disconnectedAtUtc.HasValue
                    ? _disconnectedAtUtc.Value - _connectedAtUtc.Value
                    : null;
            }
        }

        public event EventHandler<EventArgs> StateChanged;
        /// <summary>
        /// authMode, salt, opaque and challenge1 are learned from connect refusals. Disconnect
        /// clears them, while Connect keeps them so an immediate retry can use them.
        /// </summary>
        private string authMode;
        /// <summary>
        /// Raw AudioSpecificConfig bytes, copied after the 0x00 packet type in the AAC sequence
        /// header. This must be set before the first AAC frame is sent, because SendAudio reads its
        /// length.
        /// </summary>
        private byte[] AudioSpecificConfig;
        private string salt;
        private string opaque;
        private string challenge1;
        /// <summary>
        /// SendConnect sets this to 1, so the following releaseStream, FCPublish and createStream
        /// get IDs 2, 3 and 4, which the _result handling depends on.
        /// </summary>
        private int lastTransactionIndex = 0;
        /// <summary>
        /// The message stream ID returned by createStream, used for publish, media, metadata and
        /// deleteStream.
        /// </summary>
        private uint streamId = 0;
        private Thread txThread;
        private CancellationTokenSource cancellationTokenSource;
        private TcpClient tcpClient;
        /// <summary>
        /// The sum of frameTime across SendAudio calls, used as the message timestamp; Connect does
        /// not reset it.
        /// </summary>
        private uint timestamp = 0;
        /// <summary>
        /// The epoch for handshake timestamps, reset on each Connect.
        /// </summary>
        private DateTime start;
        /// <summary>
        /// Shared by the three outgoing chunk streams and the send thread. Connect also sets it to
        /// wake a waiting send thread so that thread can see the cancellation.
        /// </summary>
        private AutoResetEvent autoResetEvent;
        private bool _audioSpecificConfigSet = false;
        /// <summary>
        /// Holds the pending delayed call of Disconnect or Connect, and is replaced each time one
        /// is scheduled.
        /// </summary>
        private Timer _reconnectTimer;
        private object _reconnectMutex = new();

        private readonly StreamLogger? _log;
        private ClientState state = ClientState.STATE_START;

        /// <summary>
        /// Keyed by chunk stream ID: 2 for protocol control, 3 for commands, 4 for publish, audio
        /// and metadata.
        /// </summary>
        private Dictionary<uint, RTMPChunkStream> TxChunkStreams = new();
        /// <summary>
        /// An entry is created from the first format-0 chunk seen on each incoming chunk stream.
        /// </summary>
        private Dictionary<uint, RTMPChunkStream> RxChunkStreams = new();
        /// <summary>
        /// Commands awaiting a reply, keyed by transaction ID, so that _error and _result can be
        /// matched to the request.
        /// </summary>
        private Dictionary<int, Command> sentCommands = new();
        /// <summary>
        /// Unset until the first Set Peer Bandwidth message, which is then accepted whatever its
        /// limit type.
        /// </summary>
        private LimitType lastLimitType = LimitType.Unset;
        /// <summary>
        /// 128 bytes is the RTMP default chunk size in both directions until a Set Chunk Size
        /// changes it.
        /// </summary>
        private int maxChunkSizeOut = 128;
        private int maxChunkSizeIn = 128;
        /// <summary>
        /// The tail of the last read that did not yet form a whole chunk; it is prepended to the
        /// next read.
        /// </summary>
        private byte[] receiveLeftover = Array.Empty<byte>();
        /// <summary>
        /// Bytes read since the last acknowledgement was sent, compared with
        /// WindowAcknowledgmentSize after each read.
        /// </summary>
        private uint receivedSinceAck = 0;
        /// <summary>
        /// Starts at int.MaxValue, so no acknowledgement goes out until the server sets a window.
        /// </summary>
        private uint WindowAcknowledgmentSize = 2147483647;
        private uint PeerBandwidth = 2147483647;
        /// <summary>
        /// Used in the retry log text; the delay actually scheduled is the value passed to
        /// Reconnect.
        /// </summary>
        private static readonly int ConnectionRetryTimeout = 10;
        private readonly Queue<(string message, DateTime timestamp)> _errorQueue = new();
        private readonly object _stateLock = new();
        private const int MaxErrorQueueSize = 1000;

        /// <summary>
        /// Bitrate bookkeeping updated on the send thread: the bytes sent since _lastBitrateCheck
        /// are turned into Kbps roughly once per second.
        /// </summary>
        private DateTime _lastBitrateCheck = DateTime.UtcNow;
        private long _totalBytesSent;
        private long _bytesSentSinceLastCheck;
        private double _currentBitrateKbps;

        private DateTime? _connectedAtUtc;
        private DateTime? _disconnectedAtUtc;
        private DateTime? _lastSuccessUtc;
        private DateTime? _lastErrorUtc;
        private string _lastError;
        private int _errorCount;
        private int _reconnects;

        // we don't recreate this object between connections so watch out
        public RTMPSocket(StreamLogger? log = null)
        {
            _log = log;
            autoResetEvent = new AutoResetEvent(false);
            // Chunk stream 2 carries protocol control, 3 carries commands, and 4 carries publish,
            // media and metadata. All three wake the send thread through the same event.
            TxChunkStreams.Add(2, new RTMPChunkStream(2, autoResetEvent));
            TxChunkStreams.Add(3, new RTMPChunkStream(3, autoResetEvent));
            TxChunkStreams.Add(4, new RTMPChunkStream(4, autoResetEvent));
        }

        /// <summary>
        /// Runs the client side of the plain RTMP handshake on a new TcpClient. It sends C0 and C1,
        /// waits for S0 and S1, answers with C2, waits for S2, then completes its AsyncResult with
        /// the socket. A failure or the 10-second timer completes it with a HandShakeException
        /// instead and closes the socket.
        /// </summary>
        private class RTMPHandshake : IDisposable
        {
            /// <summary>
            /// C1, C2, S1 and S2 are each 1536 bytes long: a 4-byte time, another 4 bytes, then
            /// 1528 random bytes.
            /// </summary>
            private static int handshake1Length = 1536;
            private DateTime start;
            private TcpClient tcpClient;
            private RTMPStateEnum HandshakeState;
            private uint sTimestamp;
            private uint cTimeStamp;
            private AsyncResult<TcpClient> asyncResult;
            private byte[] randomData = new byte[1528];
            private byte[] sRandomData = new byte[1528];
            private byte[] leftover = Array.Empty<byte>();
            private bool disposedValue;
            private readonly string tostr;
            private readonly StreamLogger? _log;
            private System.Threading.Timer? timeoutTimer;

            /// <summary>
            /// Constructing the handshake opens the TCP connection synchronously, so connection
            /// errors throw from here rather than reaching the callback.
            /// </summary>
            public static IAsyncResult BeginHandshake(string host, int port, DateTime Epoch, AsyncCallback callback, string? name, object? State, StreamLogger? log)
            {
                var ar = new AsyncResult<TcpClient>(callback, State);
                var hs = new RTMPHandshake(host, port, Epoch, ar, name, log);
                hs.Connect();

                return ar;
            }

            public static TcpClient EndHandshake(IAsyncResult asyncResult)
            {
                var ar = (AsyncResult<TcpClient>)asyncResult;
                return ar.EndInvoke();
            }

            /// <summary>
            /// Version byte 3, returned as a new array on every access; S0 must carry the same
            /// value.
            /// </summary>
            private byte[] C0 => new byte[] { 3 };
            private byte[] C1
            {
                get
                {
                    var data = new byte[handshake1Length];

                    // Milliseconds since the epoch passed in by the caller, truncated to uint. It
                    // is saved so ReceiveS2 can check the echo.
                    cTimeStamp = (uint)(DateTime.Now - start).TotalMilliseconds;

                    // Buffer.BlockCopy writes the uint in the machine's byte order, the same order
                    // BitConverter uses to read S1 and S2.
                    Buffer.BlockCopy(new uint[] { cTimeStamp }, 0, data, 0, sizeof(uint)); // First 4 bytes the timestamp
                                                                                           // Second 4 bytes are zero
                    Buffer.BlockCopy(randomData, 0, data, 8, randomData.Length); // Fill rest w/ random bytes

                    return data;
                }
            }
            private byte[] C2
            {
                get
                {
                    var data = new byte[handshake1Length];

                    // Copy timestamp from s1 to first 4 bytes
                    Buffer.BlockCopy(new uint[] { sTimestamp }, 0, data, 0, sizeof(uint));

                    // Copy current timestamp to second 4 bytes
                    var now = (uint)(DateTime.Now - start).TotalMilliseconds;
                    Buffer.BlockCopy(new uint[] { now }, 0, data, sizeof(uint), sizeof(uint));

                    // Copy all s1 random bytes to rest
                    Buffer.BlockCopy(sRandomData, 0, data, 8, sRandomData.Length);

                    return data;
                }
            }


            /// <summary>
            /// Opening the socket here means the constructor blocks until TCP connects or fails.
            /// The random block for C1 is filled once per handshake.
            /// </summary>
            private RTMPHandshake(string host, int port, DateTime epoch, AsyncResult<TcpClient> ar, string name, StreamLogger log)
            {
                tcpClient = new TcpClient(host, port);
                tostr = $"{name} - {host}:{port}";
                start = epoch;
                asyncResult = ar;
                _log = log;
                new Random().NextBytes(randomData);
            }


            public void Connect()
            {
                // kill socket after 10 seconds no matter what just in case theres a deadlock somewhere else. We really don't want these things hanging forever
                timeoutTimer = new System.Threading.Timer(_ => { KillSocket("Handshake exceeded timeout period"); }, null, 10000, Timeout.Infinite);

                // Begin receiving first
                byte[] receiveBuffer = new byte[tcpClient.Client.ReceiveBufferSize];
                // The read is posted before C0C1 is sent, so the server's reply finds a read
                // already waiting. The buffer doubles as the callback state.
                tcpClient.Client.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ReceivedData, receiveBuffer);
                _log?.Invoke(tostr + " - Handshake: Attempting handshake", null);

                // Send C0 and C1
                SendC0C1();
            }

            /// <summary>
            /// Completes a send. A failure kills the handshake, with the text passed as state (such
            /// as "sending C2") in the message.
            /// </summary>
            private void SendCallback(IAsyncResult ar)
            {
                try { tcpClient.Client.EndSend(ar); }
                catch (Exception e) { KillSocket(ToString() + "- Handshake: Exception occured " + (string)ar.AsyncState, e); }
            }

            /// <summary>
            /// Each read is appended to the bytes held over from the previous read, then parsed
            /// according to HandshakeState. offset counts how many bytes have been consumed.
            /// </summary>
            private void ReceivedData(IAsyncResult ar)
            {
                try
                {
                    // Append leftover bytes from last run of this function
                    var receivedCount = tcpClient.Client.EndReceive(ar);
                    var receivedBytes = new byte[leftover.Length + receivedCount];
                    Buffer.BlockCopy(leftover, 0, receivedBytes, 0, leftover.Length);
                    Buffer.BlockCopy((byte[])ar.AsyncState, 0, receivedBytes, leftover.Length, receivedCount);

                    int offset = 0;
                    // VersionSent expects S0 and S1, which take 1 + 1536 = 1537 bytes. If bytes
                    // remain in the same read, control falls through to the S2 case with the
                    // advanced offset.
                    switch (HandshakeState)
                    {
                        case RTMPStateEnum.VersionSent:
                            // receive s0 and s1
                            if (receivedBytes.Length - offset >= handshake1Length + 1)
                            {
                                ReceiveS0S1(receivedBytes, receivedCount, ref offset);
                                // ReceiveS0S1 may have killed the socket on a version mismatch,
                                // which disposes this object, so C2 is sent only if that did not
                                // happen.
                                if (!disposedValue)
                                {
                                    SendC2();
                                }
                            }

                            // ok we didn't get s0 and s1 so b0rk. This happens when packets are too fragmented
                            if (receivedBytes.Length - offset <= 0)
                            {
                                break;
                            }

                            goto case RTMPStateEnum.AckSent;
                        case RTMPStateEnum.AckSent:
                            // receive s2
                            if (receivedBytes.Length - offset >= handshake1Length)
                            {
                                ReceiveS2(receivedBytes, receivedCount, ref offset);

                                // Success hands the still-open TcpClient to the caller; Dispose
                                // leaves it open because the state is Done.
                                if (!disposedValue && HandshakeState == RTMPStateEnum.Done)
                                {
                                    _log?.Invoke(tostr + " - Handshake: Complete", null);
                                    asyncResult.SetAsCompleted(tcpClient, null);
                                    Dispose();
                                }

                                break;
                            }

                            // ok we didn't get s2. This happens when packets are too fragmented. Shouldn't happen, but sometimes does 
                            break;
                    }

                    // Put leftover bytes in buffer for next receive
                    leftover = receivedBytes.Skip(offset).ToArray();

                    // Once this object is disposed, by success or failure, no further read is
                    // posted.
                    if (!disposedValue)
                    {
                        // Iterate receive
                        byte[] receiveBuffer = new byte[tcpClient.Client.ReceiveBufferSize];
                        tcpClient.Client.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ReceivedData, receiveBuffer);
                    }

                }
                catch (Exception e)
                {
                    KillSocket(ToString() + "- Handshake: Exception on receive", e);
                }
            }

            /// <summary>
            /// C0 and C1 go out in one 1537-byte send. The state moves to VersionSent before the
            /// send, so the reply is parsed as S0S1.
            /// </summary>
            private void SendC0C1()
            {
                var dataToSend = new byte[C0.Length + handshake1Length];

                Buffer.BlockCopy(C0, 0, dataToSend, 0, C0.Length);
                Buffer.BlockCopy(C1, 0, dataToSend, C0.Length, handshake1Length);

                HandshakeState = RTMPStateEnum.VersionSent;
                tcpClient.Client.BeginSend(dataToSend, 0, dataToSend.Length, SocketFlags.None, out SocketError SocketError, SendCallback, "sending C0C1");
                _log?.Invoke(tostr + " - Handshake: Sending COC1", null);

                // The out parameter of BeginSend reports an immediate failure; later failures
                // surface in SendCallback.
                if (SocketError != SocketError.Success)
                {
                    KillSocket(ToString() + $"- Handshake: Socket Error({SocketError} - {(int)SocketError}) occured sending C0C1 ");
                }
            }

            /// <summary>
            /// Reads S0 and S1 from data at offset and leaves offset just after S1's random block.
            /// The S1 time is kept for C2 and the random block for the echo.
            /// </summary>
            private void ReceiveS0S1(byte[] data, int receivedCount, ref int offset)
            {
                // Validate s0, rtmp versions must match
                if (data[offset++] != C0[0])
                {
                    KillSocket(ToString() + $"- Handshake: RTMP version mismatch S{data[offset - 1]} C{C0[0]}");
                    return;
                }

                sTimestamp = BitConverter.ToUInt32(data, offset);
                offset += 4;
                var z = BitConverter.ToUInt32(data, offset);
                offset += 4;

                // A nonzero field is only logged, and the handshake goes on.
                if (z != 0)
                {
                    _log?.Invoke(ToString() + "- Handshake: S1 zero bytes not 0", null);
                }

                Buffer.BlockCopy(data, offset, sRandomData, 0, sRandomData.Length);
                offset += sRandomData.Length;

                _log?.Invoke(tostr + " - Handshake: Received S0S1", null);
            }

            private void SendC2()
            {
                var c2 = C2;

                HandshakeState = RTMPStateEnum.AckSent;
                tcpClient.Client.BeginSend(c2, 0, c2.Length, SocketFlags.None, out SocketError SocketError, SendCallback, "sending C2");
                _log?.Invoke(tostr + " - Handshake: Sending C2", null);

                if (SocketError != SocketError.Success)
                {
                    KillSocket(ToString() + $"- Handshake: Socket Error({SocketError} - {(int)SocketError}) occured sending C2");
                }
            }

            /// <summary>
            /// Checks that S2 echoes C1's time and random bytes. A mismatch is only logged, and the
            /// handshake is marked Done either way.
            /// </summary>
            private void ReceiveS2(byte[] data, int receivedCount, ref int offset)
            {
                var temp = BitConverter.ToUInt32(data, offset);
                if (temp != cTimeStamp)
                {
                    _log?.Invoke(ToString() + "- Handshake: S2 Timestamp doesn't match c1", null);
                }
                offset += 4;

                var currentStamp = BitConverter.ToUInt32(data, offset);
                offset += 4;

                for (int i = 0; i < randomData.Length; i++)
                {
                    if (data[offset + i] != randomData[i])
                    {
                        _log?.Invoke(ToString() + "- Handshake: S2 echo doesn't match c1 data", null);
                        break;
                    }
                }

                HandshakeState = RTMPStateEnum.Done;
            }

            /// <summary>
            /// Completes the caller's result with the failure first, then disposes, which closes
            /// the socket because the state is not Done.
            /// </summary>
            private void KillSocket(string reason, Exception? e = null)
            {
                asyncResult.SetAsCompleted(null, new HandShakeException(reason, e));
                Dispose();
            }

            /// <summary>
            /// The socket is disposed only when the handshake did not finish; a finished socket
            /// belongs to the caller.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        if (HandshakeState != RTMPStateEnum.Done)
                        {
                            tcpClient.Dispose();
                        }
                    }
                    randomData = null;
                    sRandomData = null;
                    disposedValue = true;
                }
            }

            /// <summary>
            /// The timeout timer is disposed here on both the success and the failure paths.
            /// </summary>
            public void Dispose()
            {
                timeoutTimer?.Dispose();
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            public override string ToString()
            {
                return tostr;
            }

            /// <summary>
            /// Tracks handshake progress; VersionSent and AckSent select which server packet
            /// ReceivedData expects next.
            /// </summary>
            private enum RTMPStateEnum
            {
                Uninitialized,
                VersionSent,
                VersionReceived,
                AckSent,
                Done
            }
        }

        public bool AudioSpecificConfigSet
        {
            get
            {
                return _audioSpecificConfigSet;
            }
            set
            {
                _audioSpecificConfigSet = value;
            }
        }

        /// <summary>
        /// Starts a fresh connection on this long-lived object. It resets per-connection state,
        /// stops the previous send thread, closes the old socket and starts the handshake, whose
        /// callback HandShakeEnded continues the setup. Auth fields learned from a refusal are
        /// kept, which is how the adobe auth retry carries them into the next connect.
        /// </summary>
        public void Connect()
        {
            Metadata = new();
            lastTransactionIndex = 0;
            AudioChunksTillConfig = 0;
            maxChunkSizeOut = 128;
            maxChunkSizeIn = 128;
            receiveLeftover = Array.Empty<byte>();
            start = DateTime.UtcNow;

            // Cancel comes first, then Set wakes a send thread blocked in WaitOne so it sees the
            // cancellation, and Join waits for that thread to exit before the socket is replaced.
            cancellationTokenSource?.Cancel();
            autoResetEvent.Set();
            txThread?.Join();
            // A pending reconnect timer is dropped so it cannot start a second Connect on top of
            // this one.
            lock (_reconnectMutex)
            {
                _reconnectTimer?.Dispose();
                _reconnectTimer = null;
                State = ClientState.STATE_START;
            }

            tcpClient?.Dispose();

            cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Returns at once; the outcome arrives on HandShakeEnded on another thread.
                RTMPHandshake.BeginHandshake(Host, Port, start, HandShakeEnded, Name, null, _log);
            }
            catch (Exception e)
            {
                // A thread abort ends quietly. Any other failure, such as an unreachable host
                // reported by the handshake constructor, is recorded and retried after 10 seconds.
                if (e.GetType() == typeof(ThreadAbortException))
                {
                    return;
                }
                var exceptionMessage = ToString() + " Failed to begin handshake with exception: " + e.Message;
                AddErrorToQueue(exceptionMessage);

                _log?.Invoke("Failed to begin handshake with exception", e);
                _log?.Invoke(ToString() + $" connection failed, retrying in {ConnectionRetryTimeout}s", null);
                Reconnect();
            }
        }

        /// <summary>
        /// reconnect is a delay in seconds.
        /// </summary>
        public void Reconnect(int reconnect = 10)
        {
            Disconnect(true, reconnect);
        }

        /// <summary>
        /// Tears the session down according to State. From a live session it queues FCUnpublish and
        /// deleteStream, moves to DELETING and, five seconds later, calls itself again as STOPPED
        /// to close the socket. From STOPPED or an early state it closes at once and, if asked,
        /// schedules Connect after reconnectTimer seconds.
        /// </summary>
        public void Disconnect(bool reconnect = false, int reconnectTimer = 10)
        {
            _log?.Invoke(ToString() + " disconnect called on socket", null);

            // Clearing the learned auth fields makes a reconnect start again without
            // authentication.
            authMode = null;
            salt = null;
            opaque = null;
            challenge1 = null;

            // Example: from PUBLISHING, the first call queues FCUnpublish, then deleteStream, sets
            // DELETING and starts the timer. The timer's call finds STOPPED, disposes that timer
            // and falls into default.
            switch (State)
            {
                case ClientState.STATE_CONNECTING:
                case ClientState.STATE_READY:
                case ClientState.STATE_PUBLISHING:

                    SendFCUnPublish();
                    goto case ClientState.STATE_RELEASING;
                case ClientState.STATE_RELEASING:
                case ClientState.STATE_FCPUBLISH:
                    State = ClientState.STATE_DELETING;
                    SendDeleteStream();

                    lock (_reconnectMutex)
                    {
                        _reconnectTimer?.Dispose();

                        // we want to allow ffmpeg enough time to cleanly be disposed, so kill the socket after 5 seconds
                        _reconnectTimer = new System.Threading.Timer(_ =>
                        {
                            // State is set to STOPPED before the call re-enters, so the nested
                            // call takes the STOPPED branch instead of scheduling another delay.
                            State = ClientState.STATE_STOPPED;
                            Disconnect(reconnect, reconnectTimer);
                        }, null, 5000, Timeout.Infinite);
                    }
                    break;
                case ClientState.STATE_STOPPED:
                    lock (_reconnectMutex)
                    {
                        // On the delayed path, this disposes the very timer that is running this
                        // call.
                        _reconnectTimer?.Dispose();
                    }
                    goto default;
                default:
                    // Commands awaiting replies are dropped and queued outgoing chunks are
                    // cleared, so nothing from the old session goes out on the next connection.
                    State = ClientState.STATE_STOPPED;
                    sentCommands?.Clear();
                    tcpClient?.Close();
                    tcpClient?.Dispose();

                    foreach (RTMPChunkStream chunkStream in TxChunkStreams.Values)
                    {
                        chunkStream.Clear();
                    }

                    if (reconnect)
                    {
                        // The delay is reconnectTimer times MaxErrorQueueSize (1000) milliseconds,
                        // so the default 10 gives 10000 ms. The reconnect counter is incremented
                        // just before Connect runs.
                        _reconnectTimer = new System.Threading.Timer(_ =>
                        {
                            System.Threading.Interlocked.Increment(ref _reconnects);
                            Connect();
                        }, null, reconnectTimer * MaxErrorQueueSize, Timeout.Infinite);
                    }
                    break;
            }
        }

        // private method to advance the state machine on the socket.
        private void HandShakeEnded(IAsyncResult ar)
        {
            // Runs on the handshake's completion thread. The socket from the handshake replaces
            // tcpClient, then the read chain and send thread start, and connect is queued with a
            // signal so the send thread wakes.
            try
            {
                tcpClient = RTMPHandshake.EndHandshake(ar);
                State = ClientState.STATE_HANDSHAKED;

                // Begin chunk sending and receiving
                BeginChunkTransmission();
                SendConnect();

            }
            catch (Exception e)
            {
                // A handshake failure, timeout or version mismatch lands here. The error is
                // recorded, the state is set to STOPPED so Disconnect closes at once, and Connect
                // is rescheduled after 10 seconds.
                if (e.GetType() == typeof(ThreadAbortException))
                {
                    return;
                }
                var exceptionMessage = ToString() + " exception performing handshake " + e.Message;
                AddErrorToQueue(exceptionMessage);

                _log?.Invoke(ToString() + " exception performing handshake", e);
                _log?.Invoke(ToString() + $" connection failed, retrying in {ConnectionRetryTimeout}s", null);
                State = ClientState.STATE_STOPPED;
                Reconnect(MaxMetadataHistory);
            }
        }

        /// <summary>
        /// Builds the adobe auth response and requires salt to be set. The client challenge is as
        /// many random bytes as salt has characters, in Base64. The response is Base64(MD5(Username
        /// + salt + Password)), then opaque if the server sent one, otherwise challenge1 if
        /// present, then the client challenge; that whole string is hashed with MD5 and
        /// Base64-encoded again.
        /// </summary>
        private string GenerateAuthHash(out string challenge)
        {
            var challengeBytes = new byte[salt.Length];

            RandomNumberGenerator.Fill(challengeBytes);

            challenge = Convert.ToBase64String(challengeBytes);

            string response;
            using (var md5Hash = MD5.Create())
            {
                // Encoding.ASCII turns any non-ASCII character in the credentials into '?' before
                // hashing.
                response = Convert.ToBase64String(md5Hash.ComputeHash(Encoding.ASCII.GetBytes(Username + salt + Password)));
                if (opaque != null)
                {
                    response += opaque;
                }
                else if (challenge1 != null)
                {
                    response += challenge1;
                }

                response += challenge;
                response = Convert.ToBase64String(md5Hash.ComputeHash(Encoding.ASCII.GetBytes(response)));
            }

            return response;
        }

        /// <summary>
        /// Starts the read callback chain first and then the dedicated send thread; both use the
        /// socket the handshake returned.
        /// </summary>
        private void BeginChunkTransmission()
        {
            byte[] receiveBuffer = new byte[tcpClient.Client.ReceiveBufferSize];
            tcpClient.Client.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, MessageReceived, receiveBuffer);
            txThread = new Thread(() =>
            {
                // The token is taken from the source that is current when the thread starts, and
                // Connect cancels that source to end the thread.
                CancellationToken token = cancellationTokenSource.Token;
                try
                {
                    // Send returns when the state is DELETING or cancellation is requested, and
                    // this loop calls it again until cancellation.
                    while (!token.IsCancellationRequested)
                    {
                        Send();
                    }
                }
                catch (Exception e)
                {
                    if (e.GetType() == typeof(ThreadAbortException))
                    {
                        return;
                    }
                    var exceptionMessage = ToString() + " An error occurred in transmission" + e.Message;
                    AddErrorToQueue(exceptionMessage);
                    _log?.Invoke("An error occurred in transmission", e);
                }
            });
            txThread.Start();
        }

        /// <summary>
        /// Drains the outgoing chunk streams onto the socket each time the shared event is set. Any
        /// exception schedules a reconnect after 10 seconds.
        /// </summary>
        private void Send()
        {
            try
            {
                _log?.Invoke(ToString() + " tx thread starting", null);
                while (state != ClientState.STATE_DELETING && !cancellationTokenSource.IsCancellationRequested)
                {
                    // A single wake drains whatever is queued on any of the streams at that time,
                    // not only the chunk whose enqueue set the event.
                    autoResetEvent.WaitOne(); // Block and wait for the next active chunk signal
                    List<byte> bs;

                    // Create buffer of all bytes in priority order
                    do
                    {
                        // Each pass takes at most one message from each chunk stream, interleaving
                        // the streams one message at a time. Passes repeat until one collects
                        // nothing.
                        bs = new List<byte>();
                        // foreach based on priority
                        foreach (RTMPChunkStream chunkStream in TxChunkStreams.Values)
                        {
                            lock (chunkStream)
                            {
                                if (chunkStream.Count > 0)
                                {
                                    // Dequeue will not transmit partial chunks
                                    RTMPChunk chunk = chunkStream.Dequeue();
                                    // Example: after the 10240 announcement, a 300-byte audio
                                    // message goes out as one chunk, whereas at 128 it would take
                                    // three.
                                    if (chunk != null)
                                    {
                                        // Outgoing chunks are split at maxChunkSizeOut, which is
                                        // the size this client announced.
                                        bs.AddRange(chunk.GetBytes(maxChunkSizeOut));
                                    }
                                    else // this should never be hit but in case there is a failure occuring somewhere, debug
                                    {
                                        _log?.Invoke(ToString() + " failed to dequeue, chunkstream " + chunkStream.Id + " count = " + chunkStream.Count + " empty", null);
                                    }
                                }
                            }

                        }

                        // A blocking send of the whole batch; an empty batch ends the drain loop
                        // after this call.
                        tcpClient.Client?.Send(bs.ToArray());

                        // Update our bitrate calculation every second.
                        _totalBytesSent += bs.Count;
                        _bytesSentSinceLastCheck += bs.Count;

                        var now = DateTime.UtcNow;
                        // The check runs only after a send. Example: 128000 bytes sent in a window
                        // that closed after 1.0 s gives 128000 × 8 / 1024 = 1000 Kbps.
                        if ((now - _lastBitrateCheck).TotalSeconds >= 1.0)
                        {
                            _currentBitrateKbps = (_bytesSentSinceLastCheck * 8.0) / 1024.0; // Kbps
                            _lastBitrateCheck = now;
                            _bytesSentSinceLastCheck = 0;
                        }

                        // if we have more bytes to send immediately go for it
                    } while (bs.Count > 0);
                }
                _log?.Invoke(ToString() + " tx thread stopping", null);
            }
            catch (Exception e)
            {
                if (e.GetType() == typeof(ThreadAbortException))
                {
                    return;
                }
                var exceptionMessage = ToString() + " exception sending message. Restarting socket: " + e.Message;
                AddErrorToQueue(exceptionMessage);
                _log?.Invoke(ToString() + " exception sending message. Restarting socket", e);
                Reconnect(MaxMetadataHistory);
            }
        }

        /// <summary>
        /// Callback for each socket read. It joins the read to the leftover bytes, cuts out every
        /// whole chunk, passes completed messages to HandleChunk, keeps any partial chunk for next
        /// time, acknowledges if the window is reached, and posts the next read. Errors outside
        /// STOPPED schedule a reconnect after 10 seconds.
        /// </summary>
        private void MessageReceived(IAsyncResult ar)
        {
            byte[]? receiveBuffer = null;
            try
            {
                // Skip processing if state is poorly configured
                if (tcpClient?.Client == null || state == ClientState.STATE_STOPPED)
                {
                    return;
                }
                receiveBuffer = (byte[])ar.AsyncState;

                // Return the amount of bytes requested
                int bytesReceived = tcpClient.Client.EndReceive(ar);
                // A read of no bytes means the server closed the connection.
                if (bytesReceived == 0) throw new RTMPException("connection closed by the server");
                // Raw bytes read, headers included, count toward the acknowledgement window.
                receivedSinceAck += (uint)bytesReceived;

                // Bytes left over from the last read, a chunk that had not fully arrived, are
                // placed in front of the new data.
                var receivedBytes = new byte[receiveLeftover.Length + bytesReceived];
                Buffer.BlockCopy(receiveLeftover, 0, receivedBytes, 0, receiveLeftover.Length);
                Buffer.BlockCopy(receiveBuffer, 0, receivedBytes, receiveLeftover.Length, bytesReceived);

                int offset = 0;
                // offset moves past a chunk only once both its header and its payload are present;
                // otherwise it is put back to chunkStart.
                while ((receivedBytes.Length - offset) > 0)
                {
                    int chunkStart = offset;
                    RTMPChunk chunk;
                    try
                    {
                        chunk = RTMPChunk.FromBytes(receivedBytes, ref offset, receivedBytes.Length);
                    }
                    catch (RTMPException)
                    {
                        // A chunk header cut off at the end of the read is read again after the
                        // next read.
                        offset = chunkStart;
                        break;
                    }

                    // If chunk stream doesn't exist, it must type 0
                    // All other types reuse information from the last chunk in the same stream
                    if (!RxChunkStreams.ContainsKey(chunk.ChunkStream))
                    {
                        // A chunk of another format on an unknown stream is passed over after its
                        // header bytes have been consumed.
                        if (chunk.MessageHeader.Format == 0)
                        {
                            RxChunkStreams[chunk.ChunkStream] = new RTMPChunkStream(chunk);
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // A chunk carries at most maxChunkSizeIn bytes of its message's payload. A
                    // chunk whose payload has not fully arrived is read again after the next read.
                    RTMPChunkStream chunkStream = RxChunkStreams[chunk.ChunkStream];
                    // Example: a 300-byte message with maxChunkSizeIn 128 arrives as three chunks
                    // carrying 128, 128 and 44 bytes, and AddPayload returns the message only
                    // after the third.
                    int payloadLength = chunkStream.PayloadLength(chunk, maxChunkSizeIn);
                    if ((receivedBytes.Length - offset) < payloadLength)
                    {
                        offset = chunkStart;
                        break;
                    }
                    chunkStream.ProcessRx(chunk);
                    RTMPChunk message = chunkStream.AddPayload(chunk, receivedBytes, ref offset, payloadLength);

                    // Handle a message once all its chunks are received
                    if (message != null && !HandleChunk(message))
                    {
                        // false means the handler has already restarted or replaced the
                        // connection, so this read chain stops without posting another read.
                        return;
                    }
                }

                // Put leftover bytes in buffer for next receive
                receiveLeftover = receivedBytes[offset..];

                // Example: after the server sets a window of 2500000, the read that brings the
                // count to 2500000 or more triggers an acknowledgement, and SendAck resets the
                // count to zero.
                if (receivedSinceAck >= WindowAcknowledgmentSize)
                {
                    SendAck();
                }

                // Iterate receive
                if (tcpClient?.Client != null && state != ClientState.STATE_STOPPED)
                {
                    // The next read is posted from a pool task rather than from inside this
                    // callback, reusing the same buffer; a failure to post restarts the
                    // connection.
                    _ = Task.Run(() => 
                    {
                        try
                        {
                            tcpClient.Client.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, MessageReceived, receiveBuffer);
                        }
                        catch (Exception e)
                        {
                            _log?.Invoke(ToString() + " failed to reissue BeginReceive", e);
                            AddErrorToQueue($"BeginReceive failed: {e.Message}");
                            Reconnect(MaxMetadataHistory);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                // Once the state is STOPPED, errors come from Disconnect closing the socket and
                // are not treated as failures.
                if (state == ClientState.STATE_STOPPED)
                {
                    return;
                }
                // Protocol errors thrown by the handlers, such as a server onStatus error or a
                // short control payload, are logged by message only; other errors are logged with
                // the exception.
                if (e is RTMPException)
                {
                    _log?.Invoke(ToString() + " " + e.Message, null);
                    AddErrorToQueue(ToString() + " " + e.Message);
                }
                else
                {
                    _log?.Invoke(ToString() + " exception receiving message. Restarting socket", e);
                    AddErrorToQueue(ToString() + " exception receiving message. Restarting socket " + e.Message);
                }
                Reconnect(MaxMetadataHistory);
            }
        }

        // Outgoing protocol messages
        private void SendAck()
        {
            // Sends an Acknowledgement (type 3) with the count received since the last one,
            // reversed to big endian on a little-endian host, and restarts the count.
            _log?.Invoke(ToString() + " Acknowledging received bytes", null);
            byte[] bytes = BitConverter.GetBytes(receivedSinceAck);
            receivedSinceAck = 0;

            Array.Reverse(bytes);
            var chunkHeader = new RTMPChunk() { MessageTypeId = 3, Payload = bytes };
            TxChunkStreams[2].Enqueue(chunkHeader, true);
        }

        private void SendPingResponse()
        {
            _log?.Invoke(ToString() + " Responding to Ping", null);
            // User control event 7 is sent as a two-byte big-endian payload on chunk stream 2.
            byte[] bytes = BitConverter.GetBytes((short)EventType.PingResponse);

            Array.Reverse(bytes);
            var chunkHeader = new RTMPChunk() { MessageTypeId = 4, Payload = bytes };
            TxChunkStreams[2].Enqueue(chunkHeader, true);
        }

        private void SendConnect()
        {
            // Build app field from path with params
            string appFields = "";

            // Adobe auth is added in two steps. After the first refusal only ?authmod=adobe&user=U
            // is sent; once a salt is known, the challenge, response and any opaque follow, for
            // example ?authmod=adobe&user=U&challenge=C&response=R&opaque=O.
            if (authMode == "adobe")
            {
                appFields += "?authmod=adobe&user=" + Username;
            }

            if (salt != null)
            {
                string challenge;
                string response = GenerateAuthHash(out challenge);

                appFields += "&challenge=" + challenge + "&response=" + response + (opaque == null ? "" : "&opaque=" + opaque);
            }

            // The same query is appended to both tcUrl and app.
            var tcUrl = $"rtmp://{Host}:{Port}/{PublishPath}{appFields}";
            _log?.Invoke(ToString() + " Sending connect to " + tcUrl, null);

            // Send connect message
            SendCommand(new connect()
            {
                CommandObject = new ConnectObject()
                {
                    tcUrl = tcUrl,
                    app = PublishPath + appFields
                }
            }, true);

            // This must come after connect is queued, so that the next ++lastTransactionIndex
            // yields 2.
            lastTransactionIndex = 1;
        }

        private void SendReleaseStream()
        {
            SendCommand(new releaseStream()
            {
                PlayPath = StreamName,
                TransactionID = ++lastTransactionIndex
            }, false);
        }

        /// <summary>
        /// Set Chunk Size (type 1) carries the size as four big-endian bytes. maxChunkSizeOut
        /// changes as soon as the message is queued, so chunks built afterwards use the new size.
        /// </summary>
        private void SendOutgoingChunkSize(int size)
        {
            var controlChunk = new RTMPChunk()
            {
                MessageTypeId = 1,
                Payload = BitConverter.GetBytes(size).Reverse().ToArray()
            };

            TxChunkStreams[2].Enqueue(controlChunk, false);
            maxChunkSizeOut = size;
        }

        private void SendFCPublish()
        {
            SendCommand(new FCPublish()
            {
                PlayPath = StreamName,
                TransactionID = ++lastTransactionIndex
            }, false);
        }

        /// <summary>
        /// publish is a command message (type 20) like the others, but it goes on chunk stream 4
        /// with the created stream ID instead of through SendCommand.
        /// </summary>
        private void SendPublish()
        {
            Command p = new publish()
            {
                PlayPath = StreamName,
                TransactionID = 0 // 'publish' command is not a functional command type.
            };

            var publishChunk = new RTMPChunk()
            {
                MessageStreamId = streamId,
                MessageTypeId = 20,
                Payload = p.Serialize(),
            };
            // Stored under transaction ID 0, so an _error naming 0 can be matched to it.
            sentCommands[p.TransactionID] = p;
            TxChunkStreams[4].Enqueue(publishChunk, true);
        }

        /// <summary>
        /// Queued with a signal, so the send thread drains it together with the releaseStream and
        /// FCPublish queued just before it without one.
        /// </summary>
        private void SendCreateStream()
        {
            SendCommand(new createStream()
            {
                TransactionID = ++lastTransactionIndex
            }, true);
        }

        /// <summary>
        /// Stores the config bytes as given, for example a four-byte HE-AAC config, and SendAudio
        /// copies them at that length.
        /// </summary>
        internal void SetSpecificConfig(byte[] audioSpecificConfig)
        {
            AudioSpecificConfig = audioSpecificConfig;
        }

        /// <summary>
        /// Builds a two-byte AAC-LC AudioSpecificConfig: object type 2 in the top five bits
        /// (0x1000), the sample-rate index from Common.AACSampleRateMap at bit 7, and the channel
        /// configuration at bit 3. Example: with index 4 and 2 channels, 0x1000 | 0x200 | 0x10 =
        /// 0x1210, giving the bytes 0x12 and 0x10.
        /// </summary>
        internal void SetSpecificConfig(AACModes mode, int sampleRate, int channels)
        {
            int config = 0x1000 | (Common.AACSampleRateMap[sampleRate] << 7) | (channels << 3);

            AudioSpecificConfig = new[]
            {
                (byte)(config >> 8),
                (byte)(config & 0xff)
            };
        }

        /// <summary>
        /// Builds the first byte of an FLV audio tag: format 10 (AAC) in the top four bits, rate
        /// code 3 in bits 3 and 2, bit 1 for 16-bit samples and bit 0 for stereo. Example: 16-bit
        /// stereo gives 0xA0 | 0x0C | 0x02 | 0x01 = 0xAF, and 8-bit mono gives 0xAC.
        /// </summary>
        internal static byte AudioControlByte(WaveFormat sourceStream)
        {
            var control = 10 << 4;
            var sampleRate = sourceStream.SampleRate;
            control |= 3 << 2;
            control |= sourceStream.BitsPerSample == 16 ? 1 << 1 : 0;
            control |= sourceStream.Channels == 2 ? 1 : 0;
            return (byte)control;
        }

        /// <summary>
        /// Counts AAC frames until the sequence header is sent again; zero means it is sent before
        /// the next AAC frame.
        /// </summary>
        private int AudioChunksTillConfig = 0;

        // we will drop frames until data appears
        internal void SendAudio(byte[] input, int byteCount, byte AudioControlByte, uint frameTime)
        {
            // Frames that arrive before NetStream.Publish.Start are dropped and do not advance the
            // timestamp.
            if (state != ClientState.STATE_PUBLISHING)
            {
                return;
            }

            timestamp += frameTime;
            // Only AAC (format 10 in the top four bits of the control byte) gets the packet-type
            // byte and the periodic sequence header.
            bool isAudioSpecificConfig = (AudioControlByte & 0xf0) == 0xa0;

            // Example: Connect resets the counter to 0, so the first frame is preceded by the
            // header and the counter becomes 20, then 19. Frame 21 finds it at 0 again, so headers
            // precede frames 1, 21, 41 and so on.
            if (AudioChunksTillConfig == 0 & isAudioSpecificConfig)
            {
                var messageData = new byte[2 + AudioSpecificConfig.Length];
                messageData[0] = AudioControlByte;
                messageData[1] = 0x00;
                // The whole config is copied: 2 bytes for AAC-LC, 4 for HE-AAC's explicit
                // signalling.
                Buffer.BlockCopy(AudioSpecificConfig, 0, messageData, 2, AudioSpecificConfig.Length);

                var audioHeaderChunk = new RTMPChunk()
                {
                    MessageStreamId = streamId,
                    TimeStamp = timestamp,
                    MessageTypeId = 8,
                    Payload = messageData,
                };

                TxChunkStreams[4].Enqueue(audioHeaderChunk, false);
                AudioChunksTillConfig = 20;
            }

            // The payload is the control byte, then packet type 1 (raw frame) for AAC, then the
            // first byteCount bytes of input.
            var sendBytes = new byte[byteCount + (isAudioSpecificConfig ? 2 : 1)];
            sendBytes[0] = AudioControlByte;

            if (isAudioSpecificConfig)
            {
                sendBytes[1] = 0x01;
            }

            Buffer.BlockCopy(input, 0, sendBytes, (isAudioSpecificConfig ? 2 : 1), byteCount);

            var audioChunk = new RTMPChunk()
            {
                MessageStreamId = streamId,
                TimeStamp = timestamp,
                MessageTypeId = 8,
                Payload = sendBytes,
            };

            // Signalled, so the header queued just before it without a signal goes out in the same
            // drain.
            TxChunkStreams[4].Enqueue(audioChunk, true);
            AudioChunksTillConfig--;
            _lastSuccessUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Builds one data message (type 18) from Metadata, plus CodecMetaData when
        /// includesetHeader is set. It records each Metadata pair in the bounded history and queues
        /// the message on chunk stream 4 without a signal.
        /// </summary>
        internal void SendMetadata(bool includesetHeader = false)
        {
            lock (Metadata)
            {
                var metadata = new metaDataFrame
                {
                    includesetHeader = includesetHeader,
                    metaData = new()
                };

                if (includesetHeader)
                {
                    foreach (var kvp in CodecMetaData)
                    {
                        metadata.metaData[kvp.Key] = kvp.Value;
                    }
                }

                // add our metadata in
                foreach (var kvp in Metadata)
                {
                    metadata.metaData[kvp.Key] = kvp.Value;
                    // keep a short history of what was sent
                    if (_metadataHistory.Count >= MaxMetadataHistory)
                    {
                        _metadataHistory.Dequeue();
                    }
                    _metadataHistory.Enqueue((kvp.Key, kvp.Value, DateTime.UtcNow));
                    LastMetadataSet = (kvp.Key, kvp.Value);
                }

                _log?.Invoke(ToString() + " sending metadata " + ToJson(metadata.metaData), null);
                var metaChunk = new RTMPChunk()
                {
                    MessageStreamId = streamId,
                    MessageTypeId = 18,
                    Payload = metadata.Serialize(),
                };

                TxChunkStreams[4].Enqueue(metaChunk, false);
                _lastSuccessUtc = DateTime.UtcNow;
            }
        }

        private void SendDeleteStream()
        {
            SendCommand(new deleteStream()
            {
                StreamId = streamId,
                TransactionID = ++lastTransactionIndex
            }, true);
        }

        /// <summary>
        /// Records the command for reply matching, then queues it as an AMF command message (type
        /// 20) on chunk stream 3. A reused transaction ID overwrites the earlier entry.
        /// </summary>
        private void SendCommand(Command comm, bool SignalSocket)
        {
            sentCommands[comm.TransactionID] = comm;
            var chunk = new RTMPChunk()
            {
                MessageTypeId = 20,
                Payload = comm.Serialize()
            };

            TxChunkStreams[3].Enqueue(chunk, SignalSocket);
        }

        private void SendFCUnPublish()
        {
            SendCommand(new FCUnpublish()
            {
                PlayPath = StreamName,
                TransactionID = ++lastTransactionIndex
            }, false);
        }

        /// <summary>
        /// Chunk stream 2 is treated as protocol control whatever the message type. On other
        /// streams only command messages (type 20) are handled and the rest are ignored. Returns
        /// false only when a command handler has already restarted the connection.
        /// </summary>
        private bool HandleChunk(RTMPChunk chunk)
        {
            if (chunk.ChunkStream == 2)
            {
                HandleControlMessage(chunk);
            }
            else if (chunk.MessageTypeId == 20)
            { // Handle command
                return HandleCommandMessage(chunk);
            }
            return true;
        }

        /// <summary>
        /// Decodes the AMF command and reacts by name: _error drives auth retries or restarts,
        /// _result advances the publish state machine, and onStatus starts or ends publishing.
        /// Unknown names are ignored. A thrown RTMPException reaches MessageReceived, which
        /// reconnects.
        /// </summary>
        private bool HandleCommandMessage(RTMPChunk chunk)
        {
            int idx = 0;
            Command comm = Command.Deserialize(chunk.Payload, ref idx);

            switch (comm.CommandName)
            {
                case "_error":
                    _error error = (_error)comm;

                    // An _error for an unknown transaction, or a connect refusal without a string
                    // description, falls through to the unhandled path below and reconnects after
                    // 10 seconds.
                    if (sentCommands.ContainsKey(error.TransactionID))
                    {
                        var refcomm = sentCommands[error.TransactionID];
                        sentCommands.Remove(error.TransactionID);

                        // Connection error
                        if (refcomm.GetType().Name == "connect")
                        {
                            if (error.Information.GetType() == typeof(MessageObject) && ((MessageObject)error.Information).KeyValues.TryGetValue("description", out var m))
                            {
                                if (m.GetType() == typeof(string))
                                {
                                    // The description is split on ':', and the second part must
                                    // contain authmod=adobe. Example: "Refused : authmod=adobe :
                                    // ?reason=needauth&salt=S&challenge=C&opaque=O" splits into
                                    // three parts.
                                    var authDetails = ((string)m).Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                                    bool learned = false;
                                    // First refusal: with no auth mode yet, two parts naming adobe
                                    // are enough to retry with authmod=adobe and the user name.
                                    if (authMode == null && authDetails.Length > 1 && authDetails[1].Contains("authmod=adobe"))
                                    {
                                        authMode = "adobe";
                                        learned = true;
                                        _log?.Invoke(ToString() + " reconnecting with authmod set", null);
                                    }
                                    else if (authDetails.Length > 2 && authDetails[1].Contains("authmod=adobe"))
                                    {
                                        // In the third part, spaces and '?' are trimmed from both
                                        // ends and the query is split on '&' and '='. From the
                                        // example, salt=S, challenge=C and opaque=O are stored and
                                        // reason is ignored.
                                        string[] reasonSegments = authDetails[2].Trim(new[] { ' ', '?' }).Split('&');

                                        foreach (string reasonSegment in reasonSegments)
                                        {
                                            string[] items = reasonSegment.Split(new[] { '=' }, 2);
                                            // A segment with no '=' abandons the auth attempt and
                                            // restarts after 10 seconds.
                                            if (items.Length == 1)
                                            {
                                                _log?.Invoke(ToString() + " reason string poorly formatted", null);
                                                _log?.Invoke(ToString() + " UnHandled _error message received " + ToJson(error), null);
                                                Reconnect(MaxMetadataHistory);
                                                return false;
                                            }

                                            switch (items[0].ToLower())
                                            {
                                                case "challenge":
                                                    challenge1 = items[1];
                                                    break;
                                                case "opaque":
                                                    opaque = items[1];
                                                    break;
                                                case "salt":
                                                    salt = items[1];
                                                    // Only a salt counts as progress, since SendConnect
                                                    // adds the hash only when salt is set.
                                                    learned = true;
                                                    break;
                                            }
                                        }
                                        _log?.Invoke(ToString() + " reconnecting with auth fields configured", null);
                                    }

                                    // A refusal that teaches no auth step, such as a wrong
                                    // password or application, is an error: the socket restarts
                                    // after 10 seconds, from no auth.
                                    if (!learned)
                                    {
                                        AddErrorToQueue(ToString() + " connect refused: " + m);
                                        Reconnect(MaxMetadataHistory);
                                        return false;
                                    }
                                    // Connect is called directly, with no delay, and keeps the
                                    // learned fields because only Disconnect clears them;
                                    // returning false stops the current read chain.
                                    Connect();
                                    return false;
                                }
                            }
                        }
                        // Command error
                        else if (refcomm.GetType().Name == "releaseStream" || refcomm.GetType().Name == "FCPublish")
                        {
                            // Refusals of releaseStream or FCPublish are tolerated, and the state
                            // machine waits for createStream's _result.
                            _log?.Invoke(ToString() + " _error message received for command " + refcomm.GetType().Name + " " + ToJson(error), null);
                            return true;
                        }
                    }
                    _log?.Invoke(ToString() + " UnHandled _error message received " + ToJson(error), null);

                    Reconnect(MaxMetadataHistory);
                    return false;

                case "_result":
                    _result result = (_result)comm;

                    if (sentCommands.ContainsKey(result.TransactionID))
                    {
                        // The entry is removed if present; a _result with an unknown ID still
                        // advances the state below.
                        sentCommands.Remove(result.TransactionID);
                    }

                    // Server response to connection requests
                    switch (State)
                    {
                        // In HANDSHAKED this is connect's reply. The client raises its outgoing
                        // chunk size and queues releaseStream (2), FCPublish (3) and createStream
                        // (4) together.
                        case ClientState.STATE_HANDSHAKED:
                            // 0x2800 is 10240 bytes. SendOutgoingChunkSize sends it to the peer and
                            // records it as the outgoing limit.
                            SendOutgoingChunkSize(0x2800);
                            SendReleaseStream();
                            SendFCPublish();
                            SendCreateStream();
                            State = ClientState.STATE_RELEASING;
                            break;
                        case ClientState.STATE_RELEASING:
                            // Example with a server that answers all three: _result 2 here moves
                            // to FCPUBLISH, _result 3 there moves to CONNECTING, and _result 4 in
                            // CONNECTING carries the stream ID. A server that answers only
                            // createStream sends _result 4 here, and it is handled at once.
                            if (result.TransactionID == 4)
                            {
                                State = ClientState.STATE_CONNECTING;
                                goto case ClientState.STATE_CONNECTING;
                            }

                            State = ClientState.STATE_FCPUBLISH;
                            break;
                        case ClientState.STATE_FCPUBLISH:
                            State = ClientState.STATE_CONNECTING;
                            // As above: a _result carrying 4 is createStream's, when FCPublish got
                            // no _result of its own.
                            if (result.TransactionID == 4) goto case ClientState.STATE_CONNECTING;
                            break;
                        case ClientState.STATE_CONNECTING:
                            // createStream's reply must carry a null command object and a number,
                            // which AMF0 decodes as a double; anything else aborts the connection.
                            if (result.Properties != null || result.Information.GetType() != typeof(double))
                            {
                                throw new RTMPException("Unexpected _result command on CreateStream()");
                            }
                            // Example: Information 1.0 gives streamId 1, which publish and every
                            // media message then use.
                            streamId = Convert.ToUInt32(result.Information);
                            SendPublish();
                            State = ClientState.STATE_READY;
                            break;
                    }
                    break;
                case "onStatus":
                    // A status with level "error" aborts through an RTMPException, and
                    // MessageReceived then reconnects.
                    onStatus status = (onStatus)comm;

                    // Server response to commands
                    if (status.InformationObj.level == "error")
                    {
                        throw new RTMPException("Server Error: " + status.InformationObj.description);
                    }
                    switch (status.InformationObj?.code)
                    {
                        case "NetStream.Publish.Start":
                            // Metadata with the codec header goes out before State becomes
                            // PUBLISHING, so it precedes the first audio frame that SendAudio
                            // accepts.
                            SendMetadata(true);
                            State = ClientState.STATE_PUBLISHING;
                            break;
                        case "NetStream.Unpublish.Success":
                            // STOPPED is set first so Disconnect closes at once without
                            // FCUnpublish, and with reconnect false nothing is rescheduled.
                            State = ClientState.STATE_STOPPED;
                            Disconnect(false, MaxMetadataHistory);
                            break;
                        default:
                            break;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Applies protocol control messages from chunk stream 2. Each numeric payload is four
        /// big-endian bytes, reversed before BitConverter reads them, and a short payload throws
        /// RTMPException, which restarts the connection.
        /// </summary>
        private void HandleControlMessage(RTMPChunk chunk)
        {
            byte[] bytes;
            switch (chunk.MessageTypeId)
            {
                case 1:
                    RequirePayloadLength(chunk, 4);
                    bytes = new byte[4];
                    Buffer.BlockCopy(chunk.Payload, 0, bytes, 0, 4);
                    // Example: payload 00 00 10 00 reverses to 00 10 00 00, which is read as 4096
                    // on a little-endian host. A value with the top bit set turns negative in the
                    // int cast and is rejected.
                    Array.Reverse(bytes);
                    // Control payloads are big endian and are reversed to host order before
                    // conversion. A value below 1 is rejected in SetIncomingChunkSize.
                    SetIncomingChunkSize((int)BitConverter.ToUInt32(bytes, 0));
                    break;

                case 3:
                    // An acknowledgement from the peer is only logged.
                    RequirePayloadLength(chunk, 4);
                    bytes = new byte[4];
                    Buffer.BlockCopy(chunk.Payload, 0, bytes, 0, 4);
                    Array.Reverse(bytes);
                    Acknowledged(BitConverter.ToUInt32(bytes, 0));
                    break;

                // In a user control message the event type is in the first two bytes, and only a
                // ping request is answered.
                case 4:
                    RequirePayloadLength(chunk, 2);
                    HandleUserControlMessage(chunk.Payload);
                    break;

                case 5:
                    RequirePayloadLength(chunk, 4);
                    bytes = new byte[4];
                    Buffer.BlockCopy(chunk.Payload, 0, bytes, 0, 4);
                    Array.Reverse(bytes);
                    // Window Acknowledgement Size sets the byte count at which MessageReceived
                    // calls SendAck.
                    SetWindowAcknowlegementSize(BitConverter.ToUInt32(bytes, 0));
                    break;

                case 6:
                    // Set Peer Bandwidth carries four bytes of window size followed by one byte of
                    // limit type.
                    RequirePayloadLength(chunk, 5);
                    bytes = new byte[4];
                    Buffer.BlockCopy(chunk.Payload, 0, bytes, 0, 4);
                    Array.Reverse(bytes);
                    SetPeerBandWidth(BitConverter.ToUInt32(bytes, 0), (LimitType)chunk.Payload[4]);
                    break;

                default: // Packet is not a protocol control message
                    break;
            }
        }

        /// <summary>
        /// Checks only a minimum length; the callers ignore any extra bytes.
        /// </summary>
        private static void RequirePayloadLength(RTMPChunk chunk, int length)
        {
            if (chunk.Payload == null || chunk.Payload.Length < length)
            {
                throw new RTMPException($"Control message type {chunk.MessageTypeId} payload too short");
            }
        }

        /// <summary>
        /// Only PingRequest gets a reply; the other listed events are accepted and ignored, as are
        /// unlisted types.
        /// </summary>
        private void HandleUserControlMessage(byte[] payload)
        {
            // The event type is read big endian from the first two bytes.
            EventType eventType = (EventType)(ushort)((payload[0] << 8) | payload[1]);
            switch (eventType)
            {
                case EventType.StreamBegin:
                    break;
                case EventType.StreamEOF:
                    break;
                case EventType.StreamDry:
                    break;
                case EventType.SetBufferLength:
                    break;
                case EventType.StreamIsRecorded:
                    break;
                case EventType.PingRequest:
                    SendPingResponse();
                    break;
                case EventType.PingResponse:
                    break;
            }
        }

        /// <summary>
        /// Keeps the peer bandwidth according to the limit type. The first message is taken
        /// whatever its type. Hard replaces the value, Soft keeps the smaller of old and new, and
        /// Dynamic replaces the value only when the last type was Hard, leaving the type as Hard.
        /// Example: Hard 5000 then Soft 3000 gives 3000, and a following Soft 8000 keeps 3000.
        /// </summary>
        private void SetPeerBandWidth(uint WindowSize, LimitType Type)
        {
            if (lastLimitType == LimitType.Unset)
            {
                PeerBandwidth = WindowSize;
                lastLimitType = Type;
                return;
            }
            switch (Type)
            {
                case LimitType.Hard:
                    PeerBandwidth = WindowSize;
                    lastLimitType = Type;
                    break;
                case LimitType.Soft:
                    PeerBandwidth = PeerBandwidth < WindowSize ? PeerBandwidth : WindowSize;
                    lastLimitType = Type;
                    break;
                case LimitType.Dynamic:
                    if (lastLimitType == LimitType.Hard)
                    {
                        PeerBandwidth = WindowSize;
                    }
                    break;
            }
            return;
        }

        /// <summary>
        /// There is no lower bound: a window of 0 makes every read send an acknowledgement.
        /// </summary>
        private void SetWindowAcknowlegementSize(uint WindowSize)
        {
            WindowAcknowledgmentSize = WindowSize;
        }

        private void Acknowledged(uint v)
        {
            _log?.Invoke(ToString() + $" acknowledgment of {v} received bytes", null);
        }

        /// <summary>
        /// Rejects zero and values that turned negative in the int cast; there is no upper bound
        /// here.
        /// </summary>
        private void SetIncomingChunkSize(int chunkSize)
        {
            if (chunkSize < 1)
            {
                throw new RTMPException($"Invalid chunk size received: {chunkSize}");
            }
            // The peer's announced chunk size becomes the size used for incoming chunks.
            maxChunkSizeIn = chunkSize;
        }
        // various monitoring bits

        public TimeSpan? TimeSinceLastError
        {
            // Null until AddErrorToQueue records the first error, and again after ResetMonitoring.
            get
            {
                if (_lastErrorUtc == null)
                {
                    return null;
                }

                return DateTime.UtcNow - _lastErrorUtc.Value;
            }
        }

        public TimeSpan? TimeSinceLastSuccess
        {
            // _lastSuccessUtc advances each time an audio frame or metadata frame is queued, so
            // this measures the time since data was last queued.
            get
            {
                if (_lastSuccessUtc == null)
                {
                    return null;
                }

                return DateTime.UtcNow - _lastSuccessUtc.Value;
            }
        }

        public IReadOnlyList<string> RecentErrors
        {
            // Newest first, limited to MaxMetadataHistory (10) entries although the queue holds up
            // to 1000.
            get
            {
                lock (_errorQueue)
                {
                    return _errorQueue.Reverse().Take(MaxMetadataHistory).Select(q => $"{q.timestamp:O} - {q.message}").ToList();
                }
            }
        }

        /// <summary>
        /// Keeps at most 1000 errors, dropping the oldest. It also updates the last-error fields
        /// that the monitoring status reports, all under the queue's lock.
        /// </summary>
        private void AddErrorToQueue(string message)
        {
            lock (_errorQueue)
            {
                // Ensure the queue doesn't exceed the maximum size
                if (_errorQueue.Count >= MaxErrorQueueSize)
                {
                    _errorQueue.Dequeue(); // Remove the oldest error
                }

                _errorQueue.Enqueue((message, DateTime.UtcNow));
                _lastError = message;
                _errorCount++;
                _lastErrorUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Clears counters, error history, metadata and pending commands. It also disposes any
        /// scheduled reconnect timer, so a reconnect that has not yet started will not run. The
        /// connection itself is left as it is.
        /// </summary>
        public void ResetMonitoring()
        {
            lock (_errorQueue)
            {
                _lastErrorUtc = null;
                _lastError = null;
                _errorCount = 0;
                _reconnects = 0;
                _errorQueue.Clear();
            }
            _lastSuccessUtc = null;

            _totalBytesSent = 0;
            _currentBitrateKbps = 0;
            _bytesSentSinceLastCheck = 0;

            Metadata?.Clear();
            CodecMetaData?.Clear();
            sentCommands?.Clear();

            _metadataHistory.Clear();
            LastMetadataSet = null;

            lock (_reconnectMutex)
            {
                _reconnectTimer?.Dispose();
                _reconnectTimer = null;
            }

            _log?.Invoke($"{Name} monitoring state has been reset.", null);
        }

        /// <summary>
        /// A snapshot for monitoring, in which Connected is true only in READY or PUBLISHING.
        /// Fields are read without locks, so the values can come from slightly different moments.
        /// </summary>
        public OutputMonitoringStatus ToMonitoringStatus() =>
            new()
            {
                Kind = "rtmp",
                Name = Name,
                State = state.ToString(),
                Connected = state == ClientState.STATE_PUBLISHING || state == ClientState.STATE_READY,
                BitrateKbps = _currentBitrateKbps,
                BytesSent = _totalBytesSent,
                LastSuccessUtc = _lastSuccessUtc,
                LastErrorUtc = _lastErrorUtc,
                LastError = _lastError,
                ErrorCount = _errorCount,
                Reconnects = _reconnects
            };

        /// <summary>
        /// A logging helper that falls back to ToString when the serializer throws, for example on
        /// a type it cannot handle.
        /// </summary>
        private static string ToJson(object value)
        {
            try
            {
                return System.Text.Json.JsonSerializer.Serialize(value);
            }
            catch (Exception)
            {
                return value?.ToString() ?? "null";
            }
        }

        /// <summary>
        /// The prefix used in this socket's log and error messages.
        /// </summary>
        public override string ToString()
        {
            return $"{Name} - {Host}:{Port}";
        }
        /// <summary>
        /// RTMP user control event types, read from the first two payload bytes.
        /// </summary>
        private enum EventType
        {
            StreamBegin = 0x00,
            StreamEOF = 0x01,
            StreamDry = 0x02,
            SetBufferLength = 0x03,
            StreamIsRecorded = 0x04,
            PingRequest = 0x06,
            PingResponse = 0x07
        }

        /// <summary>
        /// The limit types of Set Peer Bandwidth; Unset is local and marks that none has arrived
        /// yet.
        /// </summary>
        private enum LimitType
        {
            Hard = 0x00,
            Soft = 0x01,
            Dynamic = 0x02,
            Unset = -1
        }

        /// <summary>
        /// The publish state machine runs START, HANDSHAKED, RELEASING, FCPUBLISH, CONNECTING,
        /// READY, PUBLISHING, with DELETING during teardown and STOPPED after it.
        /// </summary>
        public enum ClientState
        {
            STATE_START = 0x01,
            STATE_HANDSHAKED = 0x02,
            STATE_RELEASING = 0x03,
            STATE_FCPUBLISH = 0x04,
            STATE_CONNECTING = 0x05,
            STATE_READY = 0x06,
            STATE_PLAYING = 0x07,
            STATE_PUBLISHING = 0x08,
            STATE_STOPPED = 0x00,
            STATE_DELETING = -1,
        }
    }
}
