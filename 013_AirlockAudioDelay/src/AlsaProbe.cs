using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Airlock.AudioDelay;

/// <summary>ALSA PCM enumeration (the device names hints libasound reports), for the probe JSON.</summary>
public static class AlsaProbe
{
    /// <summary>One PCM: the name to open and its human description.</summary>
    public sealed record AlsaPcm(string Name, string Description);

    const string Lib = "libasound.so.2";

    [DllImport(Lib)] static extern int snd_device_name_hint(int card, string iface, out nint hints);
    [DllImport(Lib)] static extern nint snd_device_name_get_hint(nint hint, string id);
    [DllImport(Lib)] static extern int snd_device_name_free_hint(nint hints);
    [DllImport("libc")] static extern void free(nint p);

    public static AlsaPcm[] ListCaptureDevices() => List("Input");

    public static AlsaPcm[] ListPlaybackDevices() => List("Output");

    /// <summary>
    /// PCMs whose IOID is the wanted direction or absent (both directions). No ALSA library
    /// (Windows, or libasound not installed) lists nothing.
    /// </summary>
    static AlsaPcm[] List(string direction)
    {
        var list = new List<AlsaPcm>();
        try
        {
            if (snd_device_name_hint(-1, "pcm", out nint hints) < 0 || hints == 0)
                return list.ToArray();
            try
            {
                for (int i = 0; ; i++)
                {
                    nint hint = Marshal.ReadIntPtr(hints, i * IntPtr.Size);
                    if (hint == 0) break;
                    string? name = Take(snd_device_name_get_hint(hint, "NAME"));
                    string? desc = Take(snd_device_name_get_hint(hint, "DESC"));
                    string? ioid = Take(snd_device_name_get_hint(hint, "IOID"));
                    if (name is null || (ioid is not null && ioid != direction)) continue;
                    list.Add(new AlsaPcm(name, (desc ?? "").Replace('\n', ' ')));
                }
            }
            finally { snd_device_name_free_hint(hints); }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return list.ToArray();
    }

    /// <summary>Copies a hint string libasound allocated, then frees it.</summary>
    static string? Take(nint p)
    {
        if (p == 0) return null;
        try { return Marshal.PtrToStringUTF8(p); }
        finally { free(p); }
    }
}
