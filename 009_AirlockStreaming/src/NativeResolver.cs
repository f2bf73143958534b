using System.Reflection;
using System.Runtime.InteropServices;

namespace Airlock.Streaming;

/// <summary>
/// Maps the codec library names the P/Invoke declarations use onto the shared objects each
/// platform installs (libmp3lame0 and libfdk-aac2 on Debian).
/// </summary>
internal static class NativeResolver
{
    internal const string Lame = "mp3lame";
    internal const string FdkAac = "fdk-aac";

    private static readonly object sync = new();
    private static bool registered;

    private static readonly Dictionary<string, string[]> candidates = new()
    {
        [Lame] = ["libmp3lame.so.0", "libmp3lame.so", "libmp3lame.0.dylib", "libmp3lame.dll", "mp3lame"],
        [FdkAac] = ["libfdk-aac.so.2", "libfdk-aac.so", "libfdk-aac.2.dylib", "libfdk-aac-2.dll", "fdk-aac"],
    };

    /// <summary>Registers the resolver once for this assembly.</summary>
    public static void EnsureRegistered()
    {
        lock (sync)
        {
            if (registered) return;
            NativeLibrary.SetDllImportResolver(typeof(NativeResolver).Assembly, Resolve);
            registered = true;
        }
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        if (!candidates.TryGetValue(name, out var names)) return IntPtr.Zero;
        foreach (var candidate in names)
        {
            if (NativeLibrary.TryLoad(candidate, assembly, path, out var handle)) return handle;
        }
        return IntPtr.Zero;
    }
}
