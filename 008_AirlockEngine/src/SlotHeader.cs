namespace Airlock.Engine;

/// <summary>Takes a frame-pool slot back once its holder is done with it.</summary>
public interface ISlotRecycler
{
    void Release(int slot);
}

/// <summary>Per-slot bookkeeping of a <see cref="FramePool"/>: what the slot's regions hold.</summary>
public struct SlotHeader
{
    public long InputFrameIndex;
    public long Timecode;
    public int VideoBytes;
    public int AudioBytes;
    /// <summary>Audio samples per channel.</summary>
    public int AudioSamples;
    public int MetadataBytes;
}
