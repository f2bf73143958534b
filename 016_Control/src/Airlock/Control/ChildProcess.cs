using System.Diagnostics;

namespace Airlock.Control;

/// <summary>
/// Builds the <see cref="ProcessStartInfo"/> for a spawned child assembly. Prefers the
/// apphost when it ships next to the managed dll together with a bundled hostfxr, and
/// falls back to `dotnet &lt;dll&gt;` for a fw-dependent build that has no native host in
/// its output directory.
/// </summary>
public static class ChildProcess
{
    /// <summary>
    /// Assumes a path with a directory part; a bare file name yields an empty directory, so the
    /// apphost and hostfxr probes resolve against the working directory.
    /// </summary>
    public static ProcessStartInfo Launcher(string dllPath)
    {
        var dir = Path.GetDirectoryName(dllPath)!;
        var stem = Path.GetFileNameWithoutExtension(dllPath);
        var apphost = Path.Combine(dir, OperatingSystem.IsWindows() ? stem + ".exe" : stem);
        var hostfxr = Path.Combine(dir, OperatingSystem.IsWindows() ? "hostfxr.dll" : "libhostfxr.so");
        // apphosts embed an absolute DOTNET_ROOT path from publish time — fine for the
        // executor machine, a trap for a portable bundle, so a copied runtime wins.

        var si = File.Exists(apphost) && File.Exists(hostfxr) ? new ProcessStartInfo(apphost) : new ProcessStartInfo("dotnet") { ArgumentList = { dllPath } };
        // Both streams are redirected, so the caller must drain stdout and stderr or the child can
        // block once a pipe buffer fills.
        si.RedirectStandardOutput = true;
        si.RedirectStandardError = true;
        // Redirection and ArgumentList require UseShellExecute to be false.
        si.UseShellExecute = false;
        si.CreateNoWindow = true;
        return si;
    }
}
