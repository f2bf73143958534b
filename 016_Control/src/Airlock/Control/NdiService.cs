using System.Runtime.InteropServices;
using Airlock.Interop;

namespace Airlock.Control;

/// <summary>
/// The process's NDI runtime: initialised once; <see cref="Available"/> is false when the runtime
/// library is missing or refuses to start, and then channels run the simulation instead of NDI.
/// </summary>
public sealed class NdiService
{
    private readonly Lazy<bool> _available = new(() =>
    {
        try { return Ndi.initialize(); }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
    });

    public bool Available => _available.Value;

    /// <summary>The NDI sources currently visible, waiting up to <paramref name="timeoutMs"/> for the first.</summary>
    public string[] ListSources(uint timeoutMs)
    {
        if (!Available) return [];
        var create = new find_create_t { show_local_sources = true };
        var finder = Ndi.find_create_v2(ref create);
        if (finder == IntPtr.Zero) return [];
        try
        {
            Ndi.find_wait_for_sources(finder, timeoutMs);
            var list = Ndi.find_get_current_sources(finder, out uint count);
            var names = new List<string>((int)count);
            int size = Marshal.SizeOf<source_t>();
            for (int i = 0; i < count; i++)
            {
                var src = Marshal.PtrToStructure<source_t>(list + i * size);
                if (Marshal.PtrToStringUTF8(src.p_ndi_name) is { } name) names.Add(name);
            }
            return names.ToArray();
        }
        finally { Ndi.find_destroy(finder); }
    }
}
