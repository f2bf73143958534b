/*
 * Maps one file as a shared ring. Create sizes the file from the requested geometry, then clears
 * and fills the 4 KiB header. Attach maps an existing file and rejects it unless its first 8 bytes
 * hold MagicValue. Both paths end in the private constructor, which reads the geometry back from
 * the header rather than from arguments, so the creator and the attacher derive the same region
 * offsets. FrameSlot and CtrlSlot turn 1-based sequence numbers into addresses in those regions,
 * wrapping modulo the slot count. Dispose releases the pointer taken at mapping time, and only the
 * creating side deletes the file.
 */
using System.IO.MemoryMappedFiles;

namespace Airlock.Engine;

/// <summary>
/// Per-broadcast-channel encoded-output shared-memory ring. The Engine creates and owns the backing
/// file and writes each channel's encoded frames into it; the Service attaches to the same file to
/// read them.
///
/// Layout (little-endian, 64-byte aligned):
/// [0] header 4 KiB: magic "AIRENC1\0", version, ChannelId, FrameSlots, FrameSlotBytes, VideoCapacity,
///     AudioCapacity, producer/consumer counters.
/// [1] FrameSlots × (64 B slot header + aligned video AU + aligned PCM).
/// [2] 64 control slots × 256 B.
/// </summary>
public sealed partial class EncodeRing : IDisposable
{
    public const long MagicValue = 0x0031_434E_4552_4941L; // "AIRENC1\0"
    public const int HeaderBytes = 4096;
    public const int FrameSlotHeaderBytes = 64;
    public const int DefaultFrameSlots = 8;
    public const int ControlSlots = 64;
    public const int ControlSlotBytes = 256;
    public const int AudioPlaneSamples = 4096;
    /// <summary>
    /// Equals 4 × AudioPlaneSamples, which is 16384 bytes.
    /// </summary>
    public const int AudioPlaneStrideBytes = 4 * 4096;

    private const int OffMagic = 0, OffVersion = 8, OffChannelId = 12;
    private const int OffFrameSlots = 16, OffFrameSlotBytes = 20, OffVideoCapacity = 24, OffAudioCapacity = 28;
    /// <summary>
    /// The counters start at byte 64, so they sit on a different 64-byte line from the geometry
    /// fields at bytes 0–31.
    /// </summary>
    private const int OffProducerSeq = 64, OffProducerHeartbeat = 72;
    private const int OffConsumerSeq = 88, OffConsumerHeartbeat = 96, OffConsumerDrops = 104;
    private const int OffCtrlProducerSeq = 112, OffCtrlConsumerSeq = 120;
    private const int OffScte35Emitted = 128, OffLastSpliceEventId = 136, OffLastSplicePts90k = 144;
    private const int OffAudioIntegratedMlufs = 152, OffAudioGrMdb = 160, OffAvOffsetMicros = 168;
    private const int OffAudioProcGrMdb = 176;

    private readonly MemoryMappedFile _mmf;
    private readonly MemoryMappedViewAccessor _view;
    private readonly unsafe byte* _base;
    /// <summary>
    /// True only for the instance returned by Create; it makes Dispose delete the backing file.
    /// </summary>
    private readonly bool _owner;
    private readonly int _frameSlotBytes;
    /// <summary>Frame-slot region byte offset.</summary>
    private readonly long _frameRegion;
    /// <summary>Control-slot region byte offset.</summary>
    private readonly long _ctrlRegion;

    public string Path { get; }
    public int ChannelId { get; }
    public int FrameSlots { get; }
    public int VideoCapacity { get; }
    public int AudioCapacity { get; }

    /// <summary>Shared constructor: reads the geometry from the mapped header.</summary>
    private unsafe EncodeRing(MemoryMappedFile mmf, MemoryMappedViewAccessor view, byte* p, bool owner,
        string path)
    {
        _mmf = mmf; _view = view; _base = p; _owner = owner; Path = path;
        ChannelId = *(int*)(p + OffChannelId);
        FrameSlots = *(int*)(p + OffFrameSlots);
        _frameSlotBytes = *(int*)(p + OffFrameSlotBytes);
        VideoCapacity = *(int*)(p + OffVideoCapacity);
        AudioCapacity = *(int*)(p + OffAudioCapacity);
        _frameRegion = HeaderBytes;
        // The control slots follow the last frame slot; for example, 8 slots of 17472 bytes put
        // them at 4096 + 139776 = 143872.
        _ctrlRegion = HeaderBytes + (long)FrameSlots * _frameSlotBytes;
    }

    /// <summary>Total backing-file bytes for a ring with the given geometry.</summary>
    public static long RequiredBytes(int frameSlots, int videoCapacity, int audioCapacity)
    {
        // Each part is padded to 64 bytes. With video 1000 and audio 16384, a slot is 64 + 1024 +
        // 16384 = 17472 bytes, and 8 such slots give 4096 + 139776 + 16384 = 160256 bytes in
        // total.
        int slotBytes = FrameSlotHeaderBytes + Align64(videoCapacity) + Align64(audioCapacity);
        return HeaderBytes + (long)frameSlots * slotBytes + ControlSlots * ControlSlotBytes;
    }
    /// <summary>
    /// Rounds up to the next multiple of 64: 100 becomes 128, 64 stays 64, and 0 stays 0.
    /// </summary>
    private static int Align64(int n) => (n + 63) & ~63;

    /// <summary>Creator = Engine. Build the backing file, map it, initialise the header.</summary>
    public static EncodeRing Create(string path, int channelId,
        int videoCapacity, int audioCapacity, int frameSlots = DefaultFrameSlots)
    {
        int frameBytes = FrameSlotHeaderBytes + Align64(videoCapacity) + Align64(audioCapacity);
        long size = RequiredBytes(frameSlots, videoCapacity, audioCapacity);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        // Removes a leftover ring so that the CreateNew open below does not fail on an existing
        // file.
        File.Delete(path);
        var fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Passing size makes the mapping, and so the file, at least that large. leaveOpen false
        // hands the stream to the mapping, so disposing the mapping closes the file.
        var mmf = MemoryMappedFile.CreateFromFile(fs, null, size, MemoryMappedFileAccess.ReadWrite,
            HandleInheritability.None, leaveOpen: false);
        var view = mmf.CreateViewAccessor(0, size);
        unsafe
        {
            // The raw pointer stays valid until the matching ReleasePointer in Dispose.
            byte* p = null; view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            // Zeroes only the header, so every producer and consumer counter starts at 0.
            new Span<byte>(p, HeaderBytes).Clear();
            *(long*)p = MagicValue;
            *(int*)(p + 8) = 1;                                   // version
            *(int*)(p + OffChannelId) = channelId;
            *(int*)(p + OffFrameSlots) = frameSlots;
            *(int*)(p + OffFrameSlotBytes) = frameBytes;
            *(int*)(p + OffVideoCapacity) = videoCapacity;
            *(int*)(p + OffAudioCapacity) = audioCapacity;
            return new EncodeRing(mmf, view, p, owner: true, path);
        }
    }

    /// <summary>Attach = Service. Maps an existing ring and validates its magic.</summary>
    public static EncodeRing Attach(string path)
    {
        var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Capacity 0 maps the file at its current length, so the geometry comes entirely from what
        // the creator wrote.
        var mmf = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.ReadWrite,
            HandleInheritability.None, leaveOpen: false);
        var view = mmf.CreateViewAccessor();
        unsafe
        {
            byte* p = null; view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            // Only the magic is checked here; the version field is not examined.
            if (*(long*)p != MagicValue)
            { view.SafeMemoryMappedViewHandle.ReleasePointer(); view.Dispose(); mmf.Dispose();
              throw new InvalidDataException(path + " is not an Airlock encode ring"); }
            return new EncodeRing(mmf, view, p, owner: false, path);
        }
    }

    /// <summary>
    /// Sequence numbers start at 1. With 8 slots, seq 1 and seq 9 both map to slot 0, so each slot
    /// is reused every FrameSlots sequences.
    /// </summary>
    private unsafe byte* FrameSlot(long seq/*1-based*/) => _base + _frameRegion + ((seq - 1) % FrameSlots) * _frameSlotBytes;
    private unsafe byte* CtrlSlot(long seq/*1-based*/) => _base + _ctrlRegion + ((seq - 1) % ControlSlots) * ControlSlotBytes;

    public void Dispose()
    {
        _view.SafeMemoryMappedViewHandle.ReleasePointer(); _view.Dispose(); _mmf.Dispose();
        // Errors from the delete are swallowed, so this step never throws out of Dispose.
        if (_owner) { try { File.Delete(Path); } catch { } }
    }
}
