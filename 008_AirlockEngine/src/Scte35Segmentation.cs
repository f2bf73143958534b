/*
 * Fields of one segmentation descriptor; a cancelled one keeps only its event id.
 */
namespace Airlock.Engine;

public readonly record struct Scte35Segmentation(
    uint SegmentationEventId,
    byte TypeId,
    ulong? Duration90k,
    byte UpidType,
    byte SegmentNum,
    byte SegmentsExpected,
    bool Cancel = false);
