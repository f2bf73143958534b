#pragma warning disable 1591

namespace Airlock.Control
{
    /// <summary>
    /// Readonly fixes only the array reference; its elements stay writable within this assembly.
    /// </summary>
    internal static class LicenseInitChunk
    {
        // Placeholder: supply the licensing initialisation data here.
        internal static readonly byte[] Bytes = new byte[]
        {
            0x00
        };
    }
}
