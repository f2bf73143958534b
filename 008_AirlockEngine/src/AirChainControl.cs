using System.Buffers.Binary;

namespace Airlock.Engine;

// ===== CueGate.cs ==========

/// <summary>
/// SCTE-cue gate — consult a decoded <see cref="Scte104Cue"/> against <see cref="CuePolicy"/>
/// and decide a verdict. Pure rule (<see cref="CuePolicy"/> is a record passed in). Source gate
/// (`MayReEmit`) drops the cue on non-file sources: live SCTE is opaque upstream.
/// </summary>
/// <remarks>
/// A cue with an absolute timestamp is stale when the input head is more than
/// <c>AbsoluteToleranceFrames</c> frames ahead of the aired input index.
/// </remarks>
public static class CueGate
{
    /// <summary>
    /// Verdicts are mutually exclusive. Judge returns the first that applies, in the order it
    /// checks them.
    /// </summary>
    public enum CueVerdict
    {
        /// <summary>Emit the cue.</summary>
        Air,
        /// <summary>Drop — absolute-timed cue is too far behind the aired input.</summary>
        StaleAbsolute,
        /// <summary>Drop — per-event-type rule blocks it.</summary>
        Blocked,
        /// <summary>Blocked break-end while a break is open; force the return.</summary>
        ForcedReturn,
        /// <summary>Whole rail OFF.</summary>
        RailOff,
    }

    /// <summary>Tunable from Settings at apply time. Pure record.</summary>
    public sealed record CuePolicy(
        bool ReEmitNdi,
        bool ConvertToScte35,
        bool DropAbsolute,
        int AbsoluteToleranceFrames,
        bool BlockSpliceOut,
        bool BlockSpliceIn,
        bool BlockTimeSignal,
        bool BlockAll)
    {
        /// <summary>Default policy: re-emit, convert, drop stale absolute cues, block nothing.</summary>
        public static CuePolicy Default => new(
            ReEmitNdi: true,
            ConvertToScte35: true,
            DropAbsolute: true,
            AbsoluteToleranceFrames: DefaultAbsoluteToleranceFrames,
            BlockSpliceOut: false,
            BlockSpliceIn: false,
            BlockTimeSignal: false,
            BlockAll: false);
    }

    public const int DefaultAbsoluteToleranceFrames = 2;

    /// <summary>
    /// A cue is stale only when it is valid, carries an absolute timestamp and something has aired.
    /// For example, with head 105, aired 102 and tolerance 2, the gap is 3, so the cue is stale. A
    /// gap of exactly 2 is not stale.
    /// </summary>
    public static bool IsStaleAbsolute(in Scte104Cue cue, long inputHeadIndex, long airedInputIndex,
        int toleranceFrames = DefaultAbsoluteToleranceFrames)
    {
        if (!cue.IsValid || !cue.HasAbsoluteTimestamp) return false;
        // A negative aired index means nothing has aired yet, so the cue is never judged stale
        // before first air.
        if (airedInputIndex < 0) return false; // nothing aired yet — cannot judge staleness
        return (inputHeadIndex - airedInputIndex) > toleranceFrames;
    }

    /// <summary>Only file and delay sources may re-emit cues. Live ⇒ false.</summary>
    public static bool MayReEmit(SourceKind kind) => kind is SourceKind.Fill or SourceKind.Delay;

    /// <summary>
    /// Checks run in this order: rail, validity, staleness, block rules. A stale break-end
    /// therefore returns StaleAbsolute, never ForcedReturn, even while a break is open.
    /// </summary>
    public static CueVerdict Judge(in Scte104Cue cue, CuePolicy policy, long inputHeadIndex,
        long airedInputIndex, bool breakOpen)
    {
        // ReEmitNdi off wins over everything, including invalid cues.
        if (!policy.ReEmitNdi) return CueVerdict.RailOff;
        if (!cue.IsValid) return CueVerdict.Air; // nothing to judge

        if (policy.DropAbsolute && IsStaleAbsolute(in cue, inputHeadIndex, airedInputIndex,
                policy.AbsoluteToleranceFrames))
            return CueVerdict.StaleAbsolute;

        // A cue without a splice counts as a time signal here. BlockAll overrides the per-type
        // flags.
        bool blocked = policy.BlockAll
                       || (cue.IsBreakStart  && policy.BlockSpliceOut)
                       || (cue.IsBreakEnd    && policy.BlockSpliceIn)
                       || (!cue.HasSplice    && policy.BlockTimeSignal);
        // Only a blocked break-end with an open break forces the return. Every other blocked cue
        // is just dropped.
        if (blocked)
            return (cue.IsBreakEnd && breakOpen) ? CueVerdict.ForcedReturn : CueVerdict.Blocked;

        return CueVerdict.Air;
    }

    /// <summary>
    /// Break start is checked first, so a cue flagged as both start and end opens the break. Any
    /// other cue leaves the state unchanged.
    /// </summary>
    public static bool TrackBreakState(in Scte104Cue cue, bool breakOpen)
    {
        if (cue.IsBreakStart) return true;
        if (cue.IsBreakEnd) return false;
        return breakOpen;
    }
}

// ===== EncodeCueRecord.cs ==========

/// <summary>
/// Bit-exact cue record codec.
/// </summary>
/// <remarks>
/// Layout: <c>u32 magic</c> (ASCII <c>"ACUE"</c> as LE u32) at byte 0, version <c>1</c> (u16 LE),
/// action (<c>1</c>=out/<c>2</c>=in, u8), pad (u8, = 0), duration in MILLISECONDS (u32 LE), length of
/// the inline SCTE-35 section bytes (u16 LE), then up to 220 bytes of SCTE-35 section; the 220-byte
/// cap is enforced on encode.
/// </remarks>
public static class EncodeCueRecord
{
    /// <summary>Wire magic, 'A','C','U','E' (ASCII, LE u32).</summary>
    public const uint Magic = 1163215681;
    /// <summary>Wire header length (bytes 0..13 inclusive).</summary>
    public const int HeaderBytes = 14;
    /// <summary>Maximum SCTE-35 section length (bytes).</summary>
    public const int MaxScte35Bytes = 220;

    /// <summary>
    /// These are the only action values accepted by both Write and TryParse.
    /// </summary>
    public const byte ActionOut = 1;
    public const byte ActionIn = 2;

    /// <summary>Header + section length.</summary>
    public static int BytesFor(int scte35Len) => HeaderBytes + scte35Len;

    /// <summary>
    /// Write <paramref name="action"/>/<paramref name="durationMs"/>/<paramref name="scte35"/> to
    /// <paramref name="dest"/>. Length is implicit from <c>scte35.Length</c>. Returns bytes written;
    /// throws on malformed inputs (action must be a known case, scte35 must be
    /// ≤ <see cref="MaxScte35Bytes"/>, dest &gt;= <see cref="BytesFor"/>(scte35.Length)).
    /// </summary>
    public static int Write(byte action, uint durationMs, ReadOnlySpan<byte> scte35, Span<byte> dest)
    {
        // Both checks run before any byte is written, so a rejected call leaves dest untouched. A
        // dest shorter than BytesFor(scte35.Length) instead fails partway through the writes.
        if (action is not (ActionOut or ActionIn))
            throw new ArgumentOutOfRangeException(nameof(action), action, "cue action must be 1 (out) or 2 (in)");
        if (scte35.Length > MaxScte35Bytes)
            throw new ArgumentOutOfRangeException(nameof(scte35), scte35.Length,
                $"scte35 section must be ≤ {MaxScte35Bytes} bytes to fit the control slot");

        BinaryPrimitives.WriteUInt32LittleEndian(dest, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[4..], 1);           // Version
        dest[6] = action;                                                 // CueAction
        dest[7] = 0;                                                      // Pad1
        BinaryPrimitives.WriteUInt32LittleEndian(dest[8..], durationMs);  // ms
        // The cast cannot truncate, because the length was already capped at 220. For example, a
        // 30-byte section gives a length of 30 and 44 bytes written in total.
        BinaryPrimitives.WriteUInt16LittleEndian(dest[12..], (ushort)scte35.Length);
        scte35.CopyTo(dest[HeaderBytes..]);

        return BytesFor(scte35.Length);
    }

    /// <summary>
    /// Best-effort parse — returns false if the slice doesn't carry a valid cue record (wrong magic /
    /// wrong version / unrecognised action / scte35 length over the cap / buffer too short).
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> src, out byte action, out uint durationMs,
        out ReadOnlySpan<byte> scte35)
    {
        // Outputs are reset first, so every false return leaves action 0, duration 0 and an empty
        // section.
        action = 0; durationMs = 0; scte35 = default;
        if (src.Length < HeaderBytes) return false;
        // The pad byte at 7 is never checked, and bytes past the header plus n are ignored.
        if (BinaryPrimitives.ReadUInt32LittleEndian(src) != Magic) return false;
        if (BinaryPrimitives.ReadUInt16LittleEndian(src[4..]) != 1) return false;
        byte a = src[6];
        if (a is not (ActionOut or ActionIn)) return false;
        int n = BinaryPrimitives.ReadUInt16LittleEndian(src[12..]);
        // The cap is re-checked on parse so a corrupt length cannot reach past the 220-byte slot,
        // even when the buffer is longer.
        if (n > MaxScte35Bytes || src.Length < HeaderBytes + n) return false;
        action = a;
        durationMs = BinaryPrimitives.ReadUInt32LittleEndian(src[8..]);
        // The section is a slice of src, not a copy, and is only valid while src is.
        scte35 = src.Slice(HeaderBytes, n);
        return true;
    }
}

// ===== EncodeDataRecord.cs ==========

/// <summary>
/// Bit-exact data record encoder/parser.
/// </summary>
/// <remarks>
/// Layout: <c>u32 magic</c> (ASCII <c>"ADTA"</c> as LE u32), version <c>1</c>, a
/// kind byte (<c>1</c> gpio-level / <c>2</c> gpio-pulse / <c>3</c> data — anything else =
/// malformed), a <c>slot</c> byte, then <c>u16 length</c> + ≤ 200 payload bytes.
/// </remarks>
public static class EncodeDataRecord
{
    public const uint Magic = 1096041537; // 'A','D','T','A' (ASCII, LE u32)
    /// <summary>
    /// The header has no pad byte, so the payload starts at byte 10. For example, a 4-byte payload
    /// encodes as 14 bytes.
    /// </summary>
    public const int HeaderBytes = 10;    // magic + version + kind + slot + length(u16)
    public const int MaxPayloadBytes = 200;
    public const byte KindGpioLevel = 1;
    public const byte KindGpioPulse = 2;
    public const byte KindData = 3;

    /// <summary>Total encoded size for a given payload length.</summary>
    public static int BytesFor(int payloadLen) => HeaderBytes + payloadLen;

    /// <summary>Encode into <paramref name="dest"/>; returns bytes written. Payload must be ≤ <see cref="MaxPayloadBytes"/>.</summary>
    public static int Write(byte kind, byte slot, ReadOnlySpan<byte> payload, Span<byte> dest)
    {
        // Validation runs before any write. A payload length of 200 or less also keeps the u16
        // cast exact.
        if (kind is not (KindGpioLevel or KindGpioPulse or KindData))
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "data kind must be 1 (gpioLevel), 2 (gpioPulse) or 3 (data)");
        if (payload.Length > MaxPayloadBytes)
            throw new ArgumentOutOfRangeException(nameof(payload), payload.Length, $"data payload must be ≤ {MaxPayloadBytes} bytes to fit the control slot");

        BinaryPrimitives.WriteUInt32LittleEndian(dest, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[4..], 1);   // Version
        dest[6] = kind;
        dest[7] = slot;
        BinaryPrimitives.WriteUInt16LittleEndian(dest[8..], (ushort)payload.Length);
        payload.CopyTo(dest[HeaderBytes..]);

        return BytesFor(payload.Length);
    }

    /// <summary>
    /// Best-effort parse. Returns false on wrong magic/version, an unknown kind, or length &gt; 200
    /// bytes / buffer too short.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> src, out byte kind, out byte slot, out ReadOnlySpan<byte> payload)
    {
        kind = 0; slot = 0; payload = default;
        if (src.Length < HeaderBytes) return false;
        if (BinaryPrimitives.ReadUInt32LittleEndian(src) != Magic) return false;
        if (BinaryPrimitives.ReadUInt16LittleEndian(src[4..]) != 1) return false; // version
        byte k = src[6];
        if (k is not (KindGpioLevel or KindGpioPulse or KindData)) return false;
        int n = BinaryPrimitives.ReadUInt16LittleEndian(src[8..]);
        // Trailing bytes beyond the declared length are ignored. Slot is read only after every
        // check passes, so it stays 0 on failure.
        if (n > MaxPayloadBytes || src.Length < HeaderBytes + n) return false;
        kind = k; slot = src[7];
        payload = src.Slice(HeaderBytes, n);
        return true;
    }
}

// ===== EncodeSuppressRecord.cs ==========

/// <summary>
/// Bit-exact suppress record encoder/parser.
/// </summary>
/// <remarks>
/// Layout: <c>u32 magic</c> (ASCII <c>"ASUP"</c> as LE u32), version <c>1</c>,
/// a suppress-bool byte (<c>1</c> = suppress, <c>0</c> = release), one pad byte.
/// </remarks>
public static class EncodeSuppressRecord
{
    public const uint Magic = 1347769153; // 'A','S','U','P' (ASCII, LE u32)
    public const int Bytes = 8;

    /// <summary>Encode into <paramref name="dest"/> (≥ <see cref="Bytes"/> bytes); returns bytes written.</summary>
    public static int Write(bool suppress, Span<byte> dest)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(dest, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[4..], 1);   // Version
        // Writers only ever emit 0 or 1 here.
        dest[6] = suppress ? (byte)1 : (byte)0;
        dest[7] = 0;                                              // pad
        return Bytes;
    }

    /// <summary>Best-effort parse — returns false on wrong magic/version or buffer too short.</summary>
    public static bool TryParse(ReadOnlySpan<byte> src, out bool suppress)
    {
        suppress = false;
        if (src.Length < Bytes) return false;
        if (BinaryPrimitives.ReadUInt32LittleEndian(src) != Magic) return false;
        if (BinaryPrimitives.ReadUInt16LittleEndian(src[4..]) != 1) return false; // version
        // Any nonzero byte reads as suppress. The pad byte is not checked.
        suppress = src[6] != 0;
        return true;
    }
}
