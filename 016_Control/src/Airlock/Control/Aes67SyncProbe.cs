namespace Airlock.Control;

/// <summary>
/// A live look at this host's PTP readiness for AES67: whether a ptp4l daemon runs, which PTP
/// hardware clocks (/dev/ptp*) exist, and which network interfaces carry one. Read from /proc,
/// /dev and /sys, so a host without them (or not Linux) reports nothing found.
/// </summary>
public static class Aes67SyncProbe
{
    /// <summary>One network interface; a PTP hardware clock (its PHC index) means it timestamps in hardware.</summary>
    public sealed record Nic(string Name, bool HardwareTimestamps, int? PhcIndex);

    public sealed record Result(bool Ptp4lRunning, IReadOnlyList<string> PtpDevices, IReadOnlyList<Nic> Nics);

    public static Result Probe() => new(Ptp4lRunning(), PtpDevices(), Nics());

    private static bool Ptp4lRunning()
    {
        try
        {
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out _)) continue;
                // A process can exit between the listing and the read.
                try { if (File.ReadAllText(Path.Combine(dir, "comm")).Trim() == "ptp4l") return true; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }

    private static IReadOnlyList<string> PtpDevices()
    {
        try { return Directory.Exists("/dev") ? Directory.GetFiles("/dev", "ptp*").Order().ToList() : []; }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    private static IReadOnlyList<Nic> Nics()
    {
        const string net = "/sys/class/net";
        var nics = new List<Nic>();
        try
        {
            if (!Directory.Exists(net)) return nics;
            foreach (var dir in Directory.GetDirectories(net).Order())
            {
                var name = Path.GetFileName(dir);
                if (name == "lo") continue;
                // The driver lists its clock as device/ptp/ptpN; N is the PHC index.
                int? phc = null;
                var ptpDir = Path.Combine(dir, "device", "ptp");
                if (Directory.Exists(ptpDir))
                    foreach (var clock in Directory.GetDirectories(ptpDir))
                        if (Path.GetFileName(clock) is { } c && c.StartsWith("ptp") && int.TryParse(c[3..], out var index))
                        {
                            phc = index;
                            break;
                        }
                nics.Add(new Nic(name, phc is not null, phc));
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return nics;
    }
}
