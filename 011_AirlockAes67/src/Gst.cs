using System.Runtime.InteropServices;

namespace Airlock.Aes67;

/// <summary>
/// P/Invoke against the gstreamer C API for the AES67 transmit and receive pipelines.
///
/// Library names are resolved through <see cref="LibraryCandidates"/>: linux loads the
/// SONAME-versioned (.so.0) libs, windows the MSVC-named DLLs.
/// </summary>
internal static partial class Gst
{
    private const string Core = "gstreamer-1.0";
    private const string App = "gstapp-1.0";
    private const string GLib = "glib-2.0";
    private const string GObject = "gobject-2.0";

    public const int NULL = 1, GST_STATE_NULL = 1;
    public const int PLAYING = 4, GST_STATE_PLAYING = 4;
    public const int STATE_CHANGE_FAILURE = 0, GST_STATE_CHANGE_FAILURE = 0;
    /// <summary>GST_FLOW_OK.</summary>
    public const int OK = 0;
    public const int GST_MAP_READ = 1;
    private const int MessageError = 2;
    // GstBuffer.pts / .duration, gstbuffer.h (after the 64-byte GstMiniObject and the pool pointer).
    private const int OffPts = 72, OffDuration = 88;

    [StructLayout(LayoutKind.Sequential)]
    public struct GValue
    {
        public nuint GType;
        public long Data0, Data1;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MapInfo
    {
        public nint Memory;
        public int Flags;
        public nint Data;
        public nuint Size, MaxSize;
        public nint UserData0, UserData1, UserData2, UserData3;
        public nint Reserved0, Reserved1, Reserved2, Reserved3;
    }

    [LibraryImport(Core)] private static partial void gst_init(nint argc, nint argv);
    [LibraryImport(Core)] private static partial void gst_version(out uint major, out uint minor, out uint micro, out uint nano);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)] public static partial nint gst_parse_launch(string description, out nint error);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)] public static partial nint gst_bin_get_by_name(nint bin, string name);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)] private static partial nint gst_element_factory_find(string name);
    [LibraryImport(Core)] public static partial int gst_element_set_state(nint element, int state);
    [LibraryImport(Core)] public static partial nint gst_element_get_bus(nint element);
    [LibraryImport(Core)] public static partial nint gst_element_get_clock(nint element);
    [LibraryImport(Core)] public static partial ulong gst_element_get_base_time(nint element);
    [LibraryImport(Core)] public static partial ulong gst_clock_get_time(nint clock);
    [LibraryImport(Core)] [return: MarshalAs(UnmanagedType.I1)] public static partial bool gst_pipeline_use_clock(nint pipeline, nint clock);
    [LibraryImport(Core)] private static partial nint gst_bus_timed_pop_filtered(nint bus, ulong timeoutNs, int types);
    [LibraryImport(Core)] private static partial void gst_message_parse_error(nint msg, out nint gerror, out nint debug);
    [LibraryImport(Core)] public static partial void gst_object_unref(nint obj);
    [LibraryImport(Core)] public static partial void gst_mini_object_unref(nint obj);
    [LibraryImport(Core)] public static partial nint gst_buffer_new_allocate(nint allocator, nuint size, nint parameters);
    [LibraryImport(Core)] public static partial nuint gst_buffer_fill(nint buffer, nuint offset, nint src, nuint size);
    [LibraryImport(Core)] [return: MarshalAs(UnmanagedType.I1)] public static partial bool gst_buffer_map(nint buffer, ref MapInfo info, int flags);
    [LibraryImport(Core)] public static partial void gst_buffer_unmap(nint buffer, ref MapInfo info);
    [LibraryImport(Core)] public static partial nint gst_sample_get_buffer(nint sample);
    [LibraryImport(Core)] public static partial nint gst_sample_get_caps(nint sample);
    [LibraryImport(Core)] public static partial nint gst_caps_get_structure(nint caps, uint index);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)] [return: MarshalAs(UnmanagedType.I1)] public static partial bool gst_structure_get_int(nint structure, string field, out int value);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)] [return: MarshalAs(UnmanagedType.I1)] public static partial bool gst_structure_get_uint64(nint structure, string field, out ulong value);
    [LibraryImport(App)] public static partial int gst_app_src_push_buffer(nint appsrc, nint buffer);
    [LibraryImport(App)] public static partial nint gst_app_sink_try_pull_sample(nint appsink, ulong timeoutNs);
    [LibraryImport(GLib)] public static partial void g_error_free(nint error);
    [LibraryImport(GLib)] private static partial void g_free(nint mem);
    [LibraryImport(GObject)] private static partial nint g_value_init(ref GValue value, nuint gtype);
    [LibraryImport(GObject)] private static partial void g_value_unset(ref GValue value);
    [LibraryImport(GObject)] private static partial nint g_value_get_boxed(ref GValue value);
    [LibraryImport(GObject)] private static partial int g_value_get_int(ref GValue value);
    [LibraryImport(GObject)] private static partial ulong g_value_get_uint64(ref GValue value);
    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)] private static partial nuint g_type_from_name(string name);
    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)] private static partial void g_object_get_property(nint obj, string name, ref GValue value);

    internal static string[]? LibraryCandidates(string name) => name switch
    {
        Core => OperatingSystem.IsWindows() ? ["gstreamer-1.0-0.dll"] : ["libgstreamer-1.0.so.0", "libgstreamer-1.0.so"],
        App => OperatingSystem.IsWindows() ? ["gstapp-1.0-0.dll"] : ["libgstapp-1.0.so.0", "libgstapp-1.0.so"],
        GLib => OperatingSystem.IsWindows() ? ["glib-2.0-0.dll"] : ["libglib-2.0.so.0", "libglib-2.0.so"],
        GObject => OperatingSystem.IsWindows() ? ["gobject-2.0-0.dll"] : ["libgobject-2.0.so.0", "libgobject-2.0.so"],
        "gstnet-1.0" => OperatingSystem.IsWindows() ? ["gstnet-1.0-0.dll"] : ["libgstnet-1.0.so.0", "libgstnet-1.0.so"],
        _ => null,
    };

    static Gst()
    {
        NativeLibrary.SetDllImportResolver(typeof(Gst).Assembly, (name, asm, path) =>
        {
            var candidates = LibraryCandidates(name);
            if (candidates == null) return IntPtr.Zero;
            foreach (var candidate in candidates)
                if (NativeLibrary.TryLoad(candidate, out var handle)) return handle;
            var root = Environment.GetEnvironmentVariable("GSTREAMER_1_0_ROOT_MSVC_X86_64");
            if (root != null)
                foreach (var candidate in candidates)
                    if (NativeLibrary.TryLoad(Path.Combine(root, "bin", candidate), out var handle)) return handle;
            return IntPtr.Zero;
        });
    }

    public static bool Available()
    {
        try { gst_version(out _, out _, out _, out _); return true; }
        catch (DllNotFoundException) { return false; }
    }

    public static string VersionString()
    {
        gst_version(out var major, out var minor, out var micro, out _);
        return $"{major}.{minor}.{micro}";
    }

    private static bool _initialized;

    public static void EnsureInitialized()
    {
        if (_initialized) return;
        gst_init(IntPtr.Zero, IntPtr.Zero);
        _initialized = true;
    }

    public static bool ElementExists(string factoryName)
    {
        EnsureInitialized();
        var factory = gst_element_factory_find(factoryName);
        if (factory == IntPtr.Zero) return false;
        gst_object_unref(factory);
        return true;
    }

    public static string GErrorMessage(nint gerror)
    {
        if (gerror == IntPtr.Zero) return "unknown error";
        // GError.message follows the 4-byte domain and 4-byte code.
        return Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(gerror, 8)) ?? "unknown error";
    }

    /// <summary>The first GST_MESSAGE_ERROR popped within the timeout, as text, or null.</summary>
    public static string? PollBusError(nint bus, ulong timeoutNs)
    {
        var msg = gst_bus_timed_pop_filtered(bus, timeoutNs, MessageError);
        if (msg == IntPtr.Zero) return null;
        gst_message_parse_error(msg, out var gerror, out var debug);
        string text = GErrorMessage(gerror);
        if (gerror != IntPtr.Zero) g_error_free(gerror);
        if (debug != IntPtr.Zero) g_free(debug);
        gst_mini_object_unref(msg);
        return text;
    }

    /// <summary>Writes PTS and duration straight into the GstBuffer fields.</summary>
    public static void BufferSetPtsDuration(nint buffer, ulong pts, ulong duration)
    {
        Marshal.WriteInt64(buffer, OffPts, (long)pts);
        Marshal.WriteInt64(buffer, OffDuration, (long)duration);
    }

    public static ulong GetUInt64Property(nint obj, string name)
    {
        var v = default(GValue);
        g_value_init(ref v, g_type_from_name("guint64"));
        g_object_get_property(obj, name, ref v);
        ulong result = g_value_get_uint64(ref v);
        g_value_unset(ref v);
        return result;
    }

    public static int GetIntProperty(nint obj, string name)
    {
        var v = default(GValue);
        g_value_init(ref v, g_type_from_name("gint"));
        g_object_get_property(obj, name, ref v);
        int result = g_value_get_int(ref v);
        g_value_unset(ref v);
        return result;
    }

    /// <summary>
    /// A GstStructure-typed property. The caller owns <paramref name="holder"/> and must
    /// <see cref="GValueUnset"/> it once done with the returned pointer.
    /// </summary>
    public static nint GetStructureProperty(nint obj, string name, out GValue holder)
    {
        holder = default;
        g_value_init(ref holder, g_type_from_name("GstStructure"));
        g_object_get_property(obj, name, ref holder);
        return g_value_get_boxed(ref holder);
    }

    public static void GValueUnset(ref GValue value) => g_value_unset(ref value);
}
