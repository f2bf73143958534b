using System;

namespace Airlock.Engine;

/// <summary>
/// Admission arithmetic for memory budgets: pool sizing and fit checks against physical memory.
/// </summary>
public static class MemoryAdmission
{
    /// <summary>Slot arithmetic: <paramref name="slots"/> slots of <paramref name="videoSlotBytes"/>
    /// plus <paramref name="audioSlotBytes"/> plus <paramref name="metadataRegionBytes"/> each.</summary>
    public static long PoolBytes(int slots, int videoSlotBytes, int audioSlotBytes, int metadataRegionBytes) =>
        (long)slots * (videoSlotBytes + audioSlotBytes + metadataRegionBytes);

    /// <summary>Whether <paramref name="requestedBytes"/> fits on top of
    /// <paramref name="alreadyCommittedBytes"/> within <paramref name="physicalBytes"/>, with
    /// <paramref name="reservedFraction"/> kept back for the OS.</summary>
    public static bool Fits(long requestedBytes, long alreadyCommittedBytes, long physicalBytes,
        double reservedFraction = DefaultReservedFraction) =>
        alreadyCommittedBytes + requestedBytes <= (long)(physicalBytes * (1 - reservedFraction));

    /// <summary>Physical memory the runtime reports.</summary>
    public static long PhysicalBytes() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>Fraction of physical memory withheld from the budget for the OS.</summary>
    public const double DefaultReservedFraction = 0.25;
}
