using System.Runtime.InteropServices;

namespace Airlock.Aes67;

/// <summary>
/// A GStreamer PTP (IEEE 1588) client clock on one domain, usable as the pipeline clock once it
/// reports synced. Needs the gst-ptp-helper that GStreamer ships; where it cannot start,
/// <see cref="TryCreate"/> says why.
/// </summary>
internal sealed partial class PtpMediaClock : IDisposable
{
    private const string Net = "gstnet-1.0";
    private const string Core = "gstreamer-1.0";

    [LibraryImport(Net)] [return: MarshalAs(UnmanagedType.I1)] private static partial bool gst_ptp_init(ulong clockId, nint interfaces);
    [LibraryImport(Net, StringMarshalling = StringMarshalling.Utf8)] private static partial nint gst_ptp_clock_new(string name, uint domain);
    [LibraryImport(Core)] [return: MarshalAs(UnmanagedType.I1)] private static partial bool gst_clock_is_synced(nint clock);

    private readonly int _domain;

    private PtpMediaClock(nint handle, int domain)
    {
        Handle = handle;
        _domain = domain;
    }

    /// <summary>The GstClock.</summary>
    public nint Handle { get; }

    public bool Synced => gst_clock_is_synced(Handle);

    /// <summary>EUI-64 of the grandmaster, e.g. 00-1D-C1-FF-FE-12-34-56; empty before sync.</summary>
    public string GrandmasterId
    {
        get
        {
            ulong id = Gst.GetUInt64Property(Handle, "grandmaster-clock-id");
            if (id == 0 || id == ulong.MaxValue) return "";
            var b = BitConverter.GetBytes(id);
            Array.Reverse(b);
            return BitConverter.ToString(b);
        }
    }

    /// <summary>The SDP a=ts-refclk value for this clock (RFC 7273).</summary>
    public string RefClockValue => $"ptp=IEEE1588-2008:{GrandmasterId}:{_domain}";

    public static PtpMediaClock? TryCreate(int domain, string? iface, out string? error)
    {
        error = null;
        try
        {
            Gst.EnsureInitialized();
            nint ifaces = 0;
            if (iface is not null)
            {
                // A NULL-terminated gchar** of one interface name.
                ifaces = Marshal.AllocHGlobal(2 * IntPtr.Size);
                Marshal.WriteIntPtr(ifaces, 0, Marshal.StringToCoTaskMemUTF8(iface));
                Marshal.WriteIntPtr(ifaces, IntPtr.Size, IntPtr.Zero);
            }
            bool ok = gst_ptp_init(ulong.MaxValue, ifaces);
            if (ifaces != 0)
            {
                Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(ifaces));
                Marshal.FreeHGlobal(ifaces);
            }
            if (!ok) { error = "gst_ptp_init failed (gst-ptp-helper missing or not permitted)"; return null; }
            var clock = gst_ptp_clock_new("aes67-ptp", (uint)domain);
            if (clock == 0) { error = "gst_ptp_clock_new failed"; return null; }
            return new PtpMediaClock(clock, domain);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            error = e.Message;
            return null;
        }
    }

    public void Dispose() => Gst.gst_object_unref(Handle);
}
