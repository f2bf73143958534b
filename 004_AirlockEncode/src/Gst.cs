using System.Runtime.InteropServices;

namespace Airlock.Encode;

/// <summary>
/// GStreamer core P/Invoke — the C API is callable from C#, no shim
/// needed.  Loaded lazily: if the GStreamer runtime is absent,
/// <see cref="Available"/> returns false.
/// </summary>
internal static partial class Gst
{
    private const string Core = "gstreamer-1.0";
    private const string App = "gstapp-1.0";
    private const string GLib = "glib-2.0";
    private const string Mpegts = "gstmpegts-1.0";
    private const string GObject = "gobject-2.0";

    // GstState / GstStateChangeReturn
    public const int StateNull = 1;
    public const int StatePlaying = 4;
    public const int StateChangeFailure = 0;
    public const int StateChangeAsync = 2;
    /// <summary>
    /// These are bit flags, so they can be OR'd together into the types mask of
    /// gst_bus_timed_pop_filtered.
    /// </summary>
    public const int MessageEos = 1 << 0;
    public const int MessageError = 1 << 1;

    // GstBuffer layout (64-bit): the GstMiniObject header and the pool
    // pointer come first, so pts, dts and duration start at 72.
    private const int OffPts = 72;
    private const int OffDts = 80;
    private const int OffDuration = 88;

    /// <summary>
    /// The resolver has to be registered before the first P/Invoke into these libraries resolves,
    /// so it is done here in the static constructor.
    /// </summary>
    static Gst()
    {
        // Distro runtime packages name the libraries libfoo.so.0; the
        // Windows MSVC runtime installs foo-0.dll.  If neither loads from
        // the default search path, fall back to the installer's bin
        // directory under GSTREAMER_1_0_ROOT_MSVC_X86_64.
        NativeLibrary.SetDllImportResolver(typeof(Gst).Assembly, (name, asm, path) =>
        {
            string[] candidates = name switch
            {
                Core when !OperatingSystem.IsWindows() => ["libgstreamer-1.0.so.0", "libgstreamer-1.0.so"],
                Core => ["gstreamer-1.0-0.dll"],
                App => OperatingSystem.IsWindows() ? ["gstapp-1.0-0.dll"] : ["libgstapp-1.0.so.0", "libgstapp-1.0.so"],
                GLib => OperatingSystem.IsWindows() ? ["glib-2.0-0.dll"] : ["libglib-2.0.so.0", "libglib-2.0.so"],
                Mpegts => OperatingSystem.IsWindows() ? ["gstmpegts-1.0-0.dll"] : ["libgstmpegts-1.0.so.0", "libgstmpegts-1.0.so"],
                GObject => OperatingSystem.IsWindows() ? ["gobject-2.0-0.dll"] : ["libgobject-2.0.so.0", "libgobject-2.0.so"],
                _ => null,
            };
            // Names outside this table return zero, which leaves them to the runtime's default
            // probing.
            if (candidates is null)
                return IntPtr.Zero;
            foreach (var candidate in candidates)
                if (NativeLibrary.TryLoad(candidate, out var handle))
                    return handle;
            // installer path as a second look: "$root\bin\<dll>".
            var setup = Environment.GetEnvironmentVariable("GSTREAMER_1_0_ROOT_MSVC_X86_64");
            // Without the variable the lookup gives up and the first call throws
            // DllNotFoundException. On Linux this loop tries the .so names under bin as well.
            if (setup is not null)
                foreach (var candidate in candidates)
                    if (NativeLibrary.TryLoad(System.IO.Path.Combine(setup, "bin", candidate), out var handle))
                        return handle;
            return IntPtr.Zero;
        });
    }

    // probe before first P/Invoke use so a missing loader is a caught exception
    public static bool Available()
    {
        // Any cheap import works as the probe. A missing library surfaces here as
        // DllNotFoundException rather than at some later call.
        try { gst_version(out _, out _, out _, out _); return true; }
        catch (DllNotFoundException) { return false; }
    }

    public static string VersionString()
    {
        // The nano component is dropped, so "1.22.0" is returned for any nano value.
        gst_version(out var major, out var minor, out var micro, out _);
        return $"{major}.{minor}.{micro}";
    }

    [LibraryImport(Core)]
    public static partial void gst_init(IntPtr argc, IntPtr argv);

    [LibraryImport(Core)]
    public static partial void gst_version(
        out uint major, out uint minor, out uint micro, out uint nano);

    [LibraryImport(Core)]
    public static partial int gst_element_set_state(IntPtr element, int state);

    /// <summary>Blocks until the transition completes or <paramref name="timeoutNs"/> elapses — 0 is non-blocking, UInt64.MaxValue waits forever — returns state-change return plus what state change remains pending.</summary>
    [LibraryImport(Core)]
    public static partial int gst_element_get_state(
        IntPtr element, out int state, out int pending, ulong timeoutNs);

    [LibraryImport(Core)]
    public static partial void gst_mini_object_unref(IntPtr obj);

    [LibraryImport(Core)]
    public static partial void gst_object_unref(IntPtr obj);

    [LibraryImport(Core)]
    public static partial IntPtr gst_element_get_bus(IntPtr element);

    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr gst_bin_get_by_name(IntPtr bin, string name);

    /// <summary>Pops the first message matching <paramref name="types"/>, waiting up to <paramref name="timeoutNs"/>; null when none arrives.</summary>
    [LibraryImport(Core)]
    public static partial IntPtr gst_bus_timed_pop_filtered(IntPtr bus, ulong timeoutNs, int types);

    [LibraryImport(Core)]
    public static partial void gst_message_parse_error(IntPtr msg, out IntPtr gerror, out IntPtr debug);

    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr gst_parse_launch(string descriptionUtf8, out IntPtr error);

    /// <summary>
    /// Reads the message type as a 32-bit int just past the 64-byte GstMiniObject header, the same
    /// header size that puts the buffer pool pointer at 64 and pts at 72.
    /// </summary>
    public static unsafe int MessageType(IntPtr msg) => *(int*)((byte*)msg + 64);

    // GError layout: GQuark domain, gint code, gchar* message at offset 8
    public static unsafe string GErrorMessage(IntPtr gerror)
    {
        if (gerror == IntPtr.Zero) return "unknown error";
        // GQuark domain and gint code take 4 bytes each, so the message pointer sits at 8.
        var message = *(IntPtr*)((byte*)gerror + 8);
        return Marshal.PtrToStringUTF8(message) ?? "unknown error";
    }

    [LibraryImport(Core)]
    public static partial IntPtr gst_buffer_new_allocate(
        IntPtr allocator, nuint size, IntPtr parameters);

    [LibraryImport(Core)]
    public static partial nuint gst_buffer_fill(
        IntPtr buffer, nuint offset, IntPtr src, nuint size);

    /// <summary>
    /// DTS is set equal to PTS, so buffers pushed this way carry no reordering. The ulong-to-long
    /// casts keep the bit pattern, so UInt64.MaxValue is written as -1.
    /// </summary>
    public static unsafe void SetBufferTiming(IntPtr buffer, ulong ptsNs, ulong durationNs)
    {
        var b = (byte*)buffer;
        *(long*)(b + OffPts) = (long)ptsNs;
        *(long*)(b + OffDts) = (long)ptsNs;
        *(long*)(b + OffDuration) = (long)durationNs;
    }

    [LibraryImport(App)]
    public static partial int gst_app_src_push_buffer(IntPtr appsrc, IntPtr buffer);

    [LibraryImport(App)]
    public static partial int gst_app_src_end_of_stream(IntPtr appsrc);

    [LibraryImport(GLib)]
    public static partial void g_error_free(IntPtr error);

    [LibraryImport(GLib)]
    public static partial void g_free(IntPtr mem);

    [LibraryImport(GLib)]
    public static partial IntPtr g_malloc(nuint size);

    [LibraryImport(Mpegts)]
    public static partial void gst_mpegts_initialize();

    [LibraryImport(Mpegts)]
    public static partial IntPtr gst_mpegts_section_new(ushort pid, IntPtr data, nuint len);

    [LibraryImport(Mpegts)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_mpegts_section_send_event(IntPtr section, IntPtr element);

    [LibraryImport(Core)]
    public static partial IntPtr gst_event_new_gap(ulong timestampNs, ulong durationNs);

    [LibraryImport(Core)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool gst_element_send_event(IntPtr element, IntPtr gstEvent);

    private static bool _initialized;
    private static bool _mpegtsInitialized;

    /// <summary>Initializes GStreamer and the MPEG-TS library once; call before any gst_parse_launch.</summary>
    public static void EnsureInitialized()
    {
        // gst_init runs before gst_mpegts_initialize, which relies on the core being initialised.
        if (_initialized) return;
        gst_init(IntPtr.Zero, IntPtr.Zero);
        gst_mpegts_initialize();
        _mpegtsInitialized = true;
        _initialized = true;
    }

    /// <summary>
    /// Wraps a complete section in a GstMpegtsSection on the given pid and
    /// sends it to the mux as an event.  Returns whether the mux accepted it.
    /// </summary>
    public static unsafe bool SendScteSection(IntPtr muxElement, ReadOnlySpan<byte> section, ushort pid)
    {
        // This covers callers that reach here without EnsureInitialized having set the flag.
        if (!_mpegtsInitialized) { gst_mpegts_initialize(); _mpegtsInitialized = true; }
        // the section takes ownership of its data, so copy it out of the
        // managed span into g_malloc'd memory.
        var data = g_malloc((nuint)section.Length);
        section.CopyTo(new Span<byte>((void*)data, section.Length));
        var s = gst_mpegts_section_new(pid, data, (nuint)section.Length);
        if (s == IntPtr.Zero) return false;
        var ok = gst_mpegts_section_send_event(s, muxElement);
        // This drops the reference returned by gst_mpegts_section_new, whether or not the mux
        // accepted the event.
        gst_mini_object_unref(s);
        return ok;
    }

    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr gst_element_factory_find(string name);

    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    public static partial void gst_util_set_object_arg(
        IntPtr obj, string name, string value);

    /// <summary>
    /// GType plus two 8-byte data slots makes this 24 bytes on 64-bit, the stride
    /// GValueArrayElement uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct GValue
    {
        public nuint GType;
        public long Data0, Data1; // big enough for a 64-bit uint
    }

    [LibraryImport(GObject)]
    private static partial IntPtr g_value_init(ref GValue value, nuint gtype);

    [LibraryImport(GObject)]
    public static partial void g_value_unset(ref GValue value);

    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)]
    private static partial void g_object_get_property(IntPtr obj, string name, ref GValue value);

    [LibraryImport(GObject)]
    private static partial uint g_value_get_uint(ref GValue value);

    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nuint g_type_from_name(string name);

    [LibraryImport(GObject)]
    private static partial IntPtr g_value_get_boxed(IntPtr value);

    [LibraryImport(GObject)]
    private static partial IntPtr g_type_name(nuint type);

    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_structure_get_double(IntPtr structure, string field, out double value);

    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_structure_get_int64(IntPtr structure, string field, out long value);

    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_structure_get_int(IntPtr structure, string field, out int value);

    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr gst_structure_get_value(IntPtr structure, string field);

    [LibraryImport(Core)]
    public static partial nuint gst_value_array_get_type();

    [LibraryImport(Core)]
    public static partial uint gst_value_array_get_size(IntPtr value);

    [LibraryImport(Core)]
    public static partial IntPtr gst_value_array_get_value(IntPtr value, uint index);

    [LibraryImport(Core)]
    public static partial nuint gst_value_list_get_type();

    [LibraryImport(Core)]
    public static partial uint gst_value_list_get_size(IntPtr value);

    [LibraryImport(Core)]
    public static partial IntPtr gst_value_list_get_value(IntPtr value, uint index);

    /// <summary>
    /// Reads a structure-valued property into <paramref name="holder"/>; the caller unsets the
    /// holder once done with the returned structure, which lives inside it.
    /// </summary>
    public static IntPtr GetStructureProperty(IntPtr obj, string name, out GValue holder)
    {
        // g_value_init expects a zeroed GValue, so the holder is cleared first.
        holder = default;
        g_value_init(ref holder, g_type_from_name("GstStructure"));
        g_object_get_property(obj, name, ref holder);
        // The structure is owned by the holder and stays valid only until g_value_unset is called
        // on it.
        return g_value_get_boxed(ref holder);
    }

    [LibraryImport(GObject)]
    private static partial IntPtr g_value_get_boxed(ref GValue value);

    /// <summary>The GType held by a GValue: its first field.</summary>
    public static unsafe nuint ValueGType(IntPtr gvalue) => *(nuint*)gvalue;

    public static string ValueTypeName(IntPtr gvalue) => Marshal.PtrToStringUTF8(g_type_name(ValueGType(gvalue))) ?? "";

    public static IntPtr GValueGetBoxed(IntPtr gvalue) => g_value_get_boxed(gvalue);

    // GValueArray layout (64-bit): guint n_values, then GValue* values; a GValue is 24 bytes.
    public static unsafe uint GValueArrayLength(IntPtr array) => *(uint*)array;

    /// <summary>
    /// The values pointer follows the 4-byte n_values at offset 8 after padding. Index 2 gives
    /// values + 48.
    /// </summary>
    public static unsafe IntPtr GValueArrayElement(IntPtr array, uint index) =>
        *(IntPtr*)((byte*)array + 8) + (nint)(index * 24);

    /// <summary>True when a GstElementFactory is registered by that name — cheap probe for optional plugins.</summary>
    public static bool ElementExists(string factoryName)
    {
        EnsureInitialized();
        // A found factory comes back with a reference, which is released so the probe leaves no
        // ref behind.
        var f = gst_element_factory_find(factoryName);
        if (f == IntPtr.Zero)
            return false;
        gst_object_unref(f);
        return true;
    }

    /// <summary>
    /// Configure mpegtsmux SCTE-35 pid and null-packet interval, then read
    /// back the pid the mux actually uses.
    /// </summary>
    public static unsafe uint ConfigureScte(IntPtr mux, int pid, long nullIntervalTicks)
    {
        // Values go in as strings, and gst_util_set_object_arg converts each one to the property's
        // own type.
        gst_util_set_object_arg(mux, "scte-35-pid", pid.ToString());
        gst_util_set_object_arg(mux, "scte-35-null-interval", nullIntervalTicks.ToString());
        GValue v = default;
        // The GValue must be initialised to guint before get_property can fill it.
        g_value_init(ref v, g_type_from_name("guint"));
        g_object_get_property(mux, "scte-35-pid", ref v);
        var effective = g_value_get_uint(ref v);
        g_value_unset(ref v);
        return effective;
    }

    /// <summary>
    /// Pops the first error message on the bus within the timeout, or null.
    /// Messages of other types popped while waiting are discarded.
    /// </summary>
    public static string? PollBusError(IntPtr bus, ulong timeoutNs)
    {
        var msg = gst_bus_timed_pop_filtered(bus, timeoutNs, MessageError);
        if (msg == IntPtr.Zero) return null;
        gst_message_parse_error(msg, out var gerror, out var debug);
        // The text is copied into a managed string before the GError behind it is freed.
        var text = GErrorMessage(gerror);
        if (gerror != IntPtr.Zero) g_error_free(gerror);
        if (debug != IntPtr.Zero) g_free(debug);
        gst_mini_object_unref(msg);
        return text;
    }
}
