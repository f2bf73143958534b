using System.Runtime.InteropServices;

namespace Airlock.Streaming.Livewire;

/// <summary>
/// Elevates the calling thread to a real-time scheduling policy on Linux so a single receive-thread
/// jitter > packet cadence does not corrupt the servo. Uses the SCHED_FIFO policy at a caller-chosen
/// priority.
///
/// On non-Linux platforms (macOS dev boxes), returns false with reason "not Linux".
///
/// Grants required by the service: CAP_SYS_NICE (`AmbientCapabilities=CAP_SYS_NICE`) and a non-zero
/// LimitRTPRIO. Both go in the systemd unit; neither requires running as root.
/// </summary>
public static partial class RealtimeScheduling
{
    /// <summary>Linux SCHED_FIFO policy number.</summary>
    private const int SchedFifo = 1;

    /// <summary><c>errno</c> value for "Operation not permitted".</summary>
    private const int Eperm = 1;

    /// <summary>Default SCHED_FIFO priority.</summary>
    public const int DefaultPriority = 20;

    /// <summary>
    /// Mirrors the C sched_param, whose only field on Linux is the int priority.
    /// </summary>
    private struct SchedParam { public int sched_priority; }

    /// <summary>
    /// SetLastError lets Marshal.GetLastPInvokeError read errno after the call.
    /// </summary>
    [LibraryImport("libc", SetLastError = true)]
    private static partial int sched_setscheduler(int pid, int policy, ref SchedParam param);

    [LibraryImport("libc", SetLastError = true)]
    private static partial int sched_get_priority_max(int policy);

    /// <summary>
    /// Try to elevate the calling thread to SCHED_FIFO at <paramref name="priority"/> (clamped to 1..max).
    /// Returns <c>true</c> on success and fills <paramref name="detail"/> with a terse reason tag.
    /// Failure returns <c>false</c> with a human-readable reason in <paramref name="detail"/>.
    /// </summary>
    public static bool TryElevateCurrentThreadFifo(int priority, out string? detail)
    {
        // Checking the OS here means the Linux-only libc calls reached through Elevate never run
        // on another platform.
        if (!OperatingSystem.IsLinux()) { detail = "not Linux — real-time scheduling unavailable"; return false; }
        return Elevate(priority, out detail);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static bool Elevate(int priority, out string? detail)
    {
        try
        {
            // Runtime probe for the kernel's ceiling; avoids hardcoding 99 on kernels that cap lower.
            int max = sched_get_priority_max(SchedFifo);
            // A failed probe returns −1, and 99 is then used as the ceiling.
            if (max <= 0) { max = 99; }
            // Priorities below 1 become 1, since SCHED_FIFO accepts nothing lower.
            int clamped = Math.Clamp(priority, 1, max);

            var p = new SchedParam { sched_priority = clamped };
            // pid 0 targets the calling thread, not the whole process, because Linux schedules
            // each thread as its own task.
            int rc = sched_setscheduler(pid: 0, policy: SchedFifo, param: ref p);
            if (rc == 0)
            {
                detail = $"SCHED_FIFO priority {clamped}";
                return true;
            }
            int errno = Marshal.GetLastPInvokeError();
            detail = errno == Eperm
                ? "EPERM — grant CAP_SYS_NICE and LimitRTPRIO to the service for real-time scheduling"
                : $"sched_setscheduler failed (errno {errno})";
            return false;
        }
        catch (DllNotFoundException ex)
        {
            // Only a missing libc is caught here; other exceptions propagate to the caller.
            detail = "libc unavailable (" + ex.Message + ")";
            return false;
        }
    }
}
