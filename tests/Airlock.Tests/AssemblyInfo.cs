// The program tests each start a whole Control host with its services and child programs:
// they run one at a time, so that none of them times out for want of the machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Airlock.Tests
{
    internal static class TestHosts
    {
        /// <summary>Every program a test starts keeps AES67 discovery on this machine.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepSapOnLoopback() => Environment.SetEnvironmentVariable("Aes67__SapGroup", "127.0.0.1");
    }
}
