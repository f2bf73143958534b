using System;
using System.Threading;

namespace Airlock.Control
{
    /// <summary>
    /// Bounded staging region of one audio feeder pipeline: the producer offers and commits
    /// samples (<see cref="Offer"/>, <see cref="Commit"/>), the consumer tick takes the staged
    /// material per frame (<see cref="TakeForFrame"/>) or drops it (<see cref="DropInterval"/>).
    /// Cumulative counters record what was received, written and discarded.
    /// </summary>
    internal sealed class FeederAudioAccumulator
    {
        private long _received;
        private long _written;
        private long _discarded;
        private long _discardEvents;

        // Guards every read-modify-write of Fill between producer and consumer.
        private readonly object _fillLock = new object();

        // Timestamp of the newest Offer; long.MinValue means no Offer has happened yet.
        private long _lastOfferTick;

        internal const long RecentWindowMs = 2000;

        public FeederAudioAccumulator(int capacitySamples)
        {
            Capacity = capacitySamples;
            _lastOfferTick = long.MinValue;
            Clock = () => Environment.TickCount64;
        }

        /// <summary>Samples currently buffered.</summary>
        public int Fill { get; private set; }

        /// <summary>Bounded capacity in samples, set by the constructor.</summary>
        public int Capacity { get; }

        /// <summary>Total samples the producer offered.</summary>
        public long Received => Interlocked.Read(ref _received);

        /// <summary>Total samples taken for frames.</summary>
        public long Written => Interlocked.Read(ref _written);

        /// <summary>
        /// Total samples discarded, either because the bounded buffer was full or because an
        /// interval was dropped.
        /// </summary>
        public long Discarded => Interlocked.Read(ref _discarded);

        /// <summary>
        /// How often anything was discarded: once per <see cref="Offer"/> that lost any part,
        /// and once per <see cref="DropInterval"/> that dropped a non-empty buffer.
        /// </summary>
        public long DiscardEvents => Interlocked.Read(ref _discardEvents);

        /// <summary>
        /// Producer side: determines how many of the offered samples fit into the remaining
        /// capacity, counts the overflow as discarded and returns the number that may be staged.
        /// </summary>
        public int Offer(int samples)
        {
            // An empty or negative offer leaves Received, the recency stamp and the discard
            // counters untouched.
            if (samples <= 0) return 0;
            Interlocked.Add(ref _received, samples);
            // The stamp is written before any capacity check, so an offer that is dropped entirely
            // still counts as recent audio.
            Volatile.Write(ref _lastOfferTick, Clock());

            // Fill is not re-checked here, so the room left is only what Fill held when this line
            // ran. Example: Capacity 4800 and Fill 4000 give 800. An offer of 1000 then stages 800
            // and discards 200.
            int toStage = Capacity - Fill;
            if (toStage <= 0)
            {
                // The buffer is full, so the whole offer is lost.
                Interlocked.Add(ref _discarded, samples);
                Interlocked.Increment(ref _discardEvents);
                return 0;
            }
            // An offer that fits completely discards nothing and records no discard event.
            if (samples <= toStage) return samples;
            Interlocked.Add(ref _discarded, samples - toStage);
            Interlocked.Increment(ref _discardEvents);
            return toStage;
        }

        /// <summary>Producer side: adds the staged samples to <see cref="Fill"/>.</summary>
        public void Commit(int samples)
        {
            // Nothing here caps Fill at Capacity, so callers should commit no more than Offer
            // returned.
            if (samples > 0) lock (_fillLock) Fill += samples;
        }

        /// <summary>
        /// Consumer side: takes the whole buffer for a frame. Resets <see cref="Fill"/> and
        /// counts the taken samples as written.
        /// </summary>
        public int TakeForFrame()
        {
            // The whole buffer is handed out at once, so a frame takes everything staged since the
            // last take or drop.
            int material;
            lock (_fillLock)
            {
                material = Fill;
                Fill = 0;
            }
            if (material > 0) Interlocked.Add(ref _written, material);
            return material;
        }

        /// <summary>
        /// Consumer side: discards the buffered samples and counts them as discarded.
        /// </summary>
        public void DropInterval()
        {
            // Dropping an empty buffer records no discard event.
            lock (_fillLock)
            {
                if (Fill <= 0) return;
                Interlocked.Add(ref _discarded, Fill);
                Interlocked.Increment(ref _discardEvents);
                Fill = 0;
            }
        }

        /// <summary>Whether the producer has offered any samples yet.</summary>
        public bool SourceHasAudio => Received > 0;

        /// <summary>
        /// Clock used to stamp each <see cref="Offer"/>; defaults to
        /// <see cref="Environment.TickCount64"/> and can be replaced by a fake.
        /// </summary>
        internal Func<long> Clock { get; set; }

        /// <summary>
        /// Whether the producer offered samples within the last <see cref="RecentWindowMs"/>.
        /// </summary>
        public bool SourceAudioRecent
        {
            get
            {
                var last = Volatile.Read(ref _lastOfferTick);
                // The sentinel check keeps a feeder that never received an offer from looking
                // recent. The window includes its upper bound, so a gap of exactly 2000 ms still
                // counts.
                return last != long.MinValue && (Clock() - last) <= RecentWindowMs;
            }
        }

        /// <summary>
        /// Share of received samples that were written, in percent; <c>null</c> before any
        /// samples arrived.
        /// </summary>
        public double? CoveragePercent
        {
            get
            {
                var received = Received;
                // Example: 9600 received and 7200 written give 75.0. Discarded samples make up the
                // difference, so the value cannot exceed 100.
                return received > 0 ? 100.0 * Written / received : null;
            }
        }
    }
}
