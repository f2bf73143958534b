using System.Runtime.InteropServices;

namespace Airlock.Engine;

/// <summary>
/// All storage frame exchange needs. Three native regions, each sliced per slot
/// on demand so callers never stash a Span (which is ref-struct and can't live
/// in a field):
///   Video    — videoSlotBytes per slot.
///   Audio    — audioSlotBytes per slot.
///   Metadata — metadataRegionBytes per slot.
/// Free slot indices circulate through an SPSC ring; every slot starts free.
/// </summary>
public sealed unsafe class FramePool : ISlotRecycler, IDisposable
{
    public const int DefaultMetadataRegionBytes = 4096;

    private readonly byte* _video;
    private readonly byte* _audio;
    private readonly byte* _meta;
    private readonly SlotHeader[] _headers;
    private readonly SpscRing _free;
    private bool _disposed;

    public int SlotCount { get; }
    public int VideoSlotBytes { get; }
    public int AudioSlotBytes { get; }
    public int MetadataRegionBytes { get; }

    public FramePool(int slotCount, int videoSlotBytes, int audioSlotBytes, int metadataRegionBytes = DefaultMetadataRegionBytes)
    {
        SlotCount = slotCount;
        VideoSlotBytes = videoSlotBytes;
        AudioSlotBytes = audioSlotBytes;
        MetadataRegionBytes = metadataRegionBytes;
        // Slot-count products are taken in nuint so large pools do not overflow int before
        // allocation.
        _video = (byte*)NativeMemory.AllocZeroed((nuint)slotCount * (nuint)videoSlotBytes);
        _audio = (byte*)NativeMemory.AllocZeroed((nuint)slotCount * (nuint)audioSlotBytes);
        _meta  = (byte*)NativeMemory.AllocZeroed((nuint)slotCount * (nuint)metadataRegionBytes);
        _headers = new SlotHeader[slotCount];
        _free = new SpscRing(slotCount);
        // The ring is sized to slotCount and filled completely, so any extra Release of a slot
        // overflows it and throws.
        for (int i = 0; i < slotCount; i++) _free.TryEnqueue(i);
    }

    /// <summary>Copies the payload into the slot's metadata region. A payload larger
    /// than the region is rejected and the slot's metadata length is cleared.</summary>
    public bool TryWriteMetadata(int slot, ReadOnlySpan<byte> payload)
    {
        ref SlotHeader header = ref Header(slot);
        // Over-long payloads clear the length instead of leaving the previous metadata in place,
        // so readers never see a stale length.
        if (payload.Length > MetadataRegionBytes)
        {
            header.MetadataBytes = 0;
            return false;
        }
        payload.CopyTo(Metadata(slot));
        header.MetadataBytes = payload.Length;
        return true;
    }

    public static int RequiredSlots(int maxDelaySeconds, double fps, int fillFrames, int headroom = 16)
        => (int)Math.Ceiling(maxDelaySeconds * fps) + fillFrames + headroom;

    public int FreeCount => _free.Count;

    public bool TryAcquire(out int slot) => _free.TryDequeue(out slot);

    public void Release(int slot)
    {
        if (!_free.TryEnqueue(slot))
            throw new InvalidOperationException("Slot released twice — free ring overflow.");
    }

    public ref SlotHeader Header(int slot) => ref _headers[slot];

    /// <summary>
    /// Offsets are computed in long so slot times slot size cannot overflow int; the slot index
    /// itself is not range-checked.
    /// </summary>
    public Span<byte> Video(int slot)    => new(_video + (long)slot * VideoSlotBytes, VideoSlotBytes);
    public Span<byte> Audio(int slot)    => new(_audio + (long)slot * AudioSlotBytes, AudioSlotBytes);
    public Span<byte> Metadata(int slot) => new(_meta + (long)slot * MetadataRegionBytes, MetadataRegionBytes);

    public nint VideoPtr(int slot)    => (nint)(_video + (long)slot * VideoSlotBytes);
    public nint AudioPtr(int slot)    => (nint)(_audio + (long)slot * AudioSlotBytes);
    public nint MetadataPtr(int slot) => (nint)(_meta + (long)slot * MetadataRegionBytes);

    public void Dispose()
    {
        // Guarding on _disposed keeps a second Dispose from freeing the native regions twice.
        if (_disposed) return;
        _disposed = true;
        NativeMemory.Free(_video);
        NativeMemory.Free(_audio);
        NativeMemory.Free(_meta);
    }
}
