/*
 * P/Invoke bindings for GStreamer, GLib and GObject, plus small helpers that wrap the raw calls
 * for pipeline control, property reads and bus error polling. The static constructor installs an
 * assembly-wide import resolver, so the first call into any binding maps the short library
 * constant to a platform-specific file name before the native library loads. Callers should run
 * EnsureInitialized before building pipelines. Pointers such as messages, samples, GErrors and
 * GValues come back raw, and each helper either frees what it receives or passes ownership to its
 * caller.
 */
namespace Airlock.Decode;

using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke against the gstreamer C API, used by the file-playback path.
///
/// Library names are resolved through <see cref="LibraryCandidates"/> rather than the flat name
/// the attribute carries: linux loads the SONAME-versioned (.so.0) libs, windows the MSVC-named
/// DLLs (<c>gstreamer-1.0-0.dll</c>). On Windows the installer's bin dir isn't necessarily on
/// PATH, so the resolver also tries the bin dir under the installer's root env var.
/// </summary>
internal static partial class Gst
{
    /// <summary>
    /// These flat names are the keys that LibraryCandidates switches on, so a new library constant
    /// needs a matching case there or the custom resolver will not handle it.
    /// </summary>
    private const string Core = "gstreamer-1.0";
    private const string App = "gstapp-1.0";
    private const string GLib = "glib-2.0";

    /// <summary>
    /// These are GStreamer enum and flag values passed straight to the native calls;
    /// StateChangeFailure is what gst_element_set_state returns when a state change fails.
    /// </summary>
    public const int StateNull = 1;
    public const int StatePlaying = 4;
    public const int StateChangeFailure = 0;
    private const int FormatTime = 3;
    private const int SeekFlagFlush = 1;
    private const int SeekFlagKeyUnit = 4;
    public const int MessageEos = 1;
    public const int MessageError = 2;
    public const int MapRead = 1;

    private const string GObject = "gobject-2.0";
    private const int OffPts = 72; // GstBuffer.pts, gstbuffer.h

    /// <summary>
    /// Mirrors GValue as a type id followed by two 64-bit union slots; it must start zeroed because
    /// g_value_init only accepts a cleared value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GValue
    {
        public nuint GType;
        public long Data0, Data1; // GValue's internal union — opaque, never read directly
    }

    /// <summary>
    /// Mirrors GstMapInfo field by field; the MapInfo filled in by gst_buffer_map must be the same
    /// one passed back to gst_buffer_unmap.
    /// </summary>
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

    [LibraryImport(Core)]
    public static partial void gst_init(nint argc, nint argv);

    [LibraryImport(Core)]
    public static partial void gst_version(out uint major, out uint minor, out uint micro, out uint nano);

    [LibraryImport(Core)]
    public static partial int gst_element_set_state(nint element, int state);

    [LibraryImport(Core)]
    public static partial nint gst_element_get_bus(nint element);

    [LibraryImport(Core)]
    public static partial nint gst_bus_timed_pop_filtered(nint bus, ulong timeoutNs, int types);

    [LibraryImport(Core)]
    public static partial void gst_mini_object_unref(nint obj);

    [LibraryImport(Core)]
    public static partial void gst_object_unref(nint obj);

    [LibraryImport(App)]
    public static partial nint gst_app_sink_try_pull_sample(nint appsink, ulong timeoutNs);

    [LibraryImport(Core)]
    public static partial nint gst_sample_get_buffer(nint sample);
    [LibraryImport(Core)]
    public static partial nint gst_sample_get_caps(nint sample);
    [LibraryImport(Core)]
    public static partial nint gst_caps_get_structure(nint caps, uint index);
    [LibraryImport(Core)]
    public static partial uint gst_value_array_get_size(nint value);
    [LibraryImport(Core)]
    public static partial nint gst_value_array_get_value(nint value, uint index);

    [LibraryImport(Core)]
    public static partial void gst_message_parse_error(nint msg, out nint gerror, out nint debug);

    [LibraryImport(App)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_app_sink_is_eos(nint appsink);

    /// <summary>
    /// Data and Size in the MapInfo are only valid between this call and the matching
    /// gst_buffer_unmap.
    /// </summary>
    [LibraryImport(Core)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_buffer_map(nint buffer, ref MapInfo info, int flags);
    [LibraryImport(Core)]
    public static partial void gst_buffer_unmap(nint buffer, ref MapInfo info);

    [LibraryImport(GObject)]
    private static partial nint g_value_init(ref GValue value, nuint gtype);
    [LibraryImport(GObject)]
    public static partial void g_value_unset(ref GValue value);
    [LibraryImport(Core)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_element_seek_simple(nint element, int format, int seekFlags, long seekPosNs);
    [LibraryImport(GObject)]
    private static partial nint g_value_get_boxed(ref GValue value);
    [LibraryImport(GObject)]
    private static partial int g_value_get_int(ref GValue value);

    /// <summary>
    /// These string parameters are marshalled as UTF-8 for the duration of the call.
    /// </summary>
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint gst_parse_launch(string description, out nint error);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint gst_bin_get_by_name(nint bin, string name);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint gst_element_factory_find(string name);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_structure_get_int(nint structure, string field, out int value);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_structure_get_int64(nint structure, string field, out long value);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_structure_get_double(nint structure, string field, out double value);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static partial bool gst_structure_get_fraction(nint structure, string field, out int numerator, out int denominator);
    [LibraryImport(Core, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint gst_structure_get_value(nint structure, string field);
    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nuint g_type_from_name(string name);
    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)]
    private static partial void g_object_get_property(nint obj, string name, ref GValue value);

    [LibraryImport(GLib)]
    public static partial void g_error_free(nint error);

    [LibraryImport(GLib)]
    public static partial void g_free(nint mem);

    // same native g_value_get_boxed, taking the GValue as a raw pointer.
    [LibraryImport(GObject, EntryPoint = "g_value_get_boxed")]
    private static partial nint g_value_get_boxed_ptr(nint value);

    /// <summary>
    /// On Linux the SONAME-versioned file is tried first and the unversioned name second. Any name
    /// not listed here returns null.
    /// </summary>
    internal static string[]? LibraryCandidates(string name) => name switch
    {
        Core => OperatingSystem.IsWindows()
            ? new[] { "gstreamer-1.0-0.dll" }
            : new[] { "libgstreamer-1.0.so.0", "libgstreamer-1.0.so" },
        App => OperatingSystem.IsWindows()
            ? new[] { "gstapp-1.0-0.dll" }
            : new[] { "libgstapp-1.0.so.0", "libgstapp-1.0.so" },
        GLib => OperatingSystem.IsWindows()
            ? new[] { "glib-2.0-0.dll" }
            : new[] { "libglib-2.0.so.0", "libglib-2.0.so" },
        GObject => OperatingSystem.IsWindows()
            ? new[] { "gobject-2.0-0.dll" }
            : new[] { "libgobject-2.0.so.0", "libgobject-2.0.so" },
        _ => null,
    };

    static Gst()
    {
        // The resolver gets the name exactly as written in the LibraryImport attribute, for
        // example "gstreamer-1.0".
        NativeLibrary.SetDllImportResolver(typeof(Gst).Assembly, (name, asm, path) =>
        {
            var candidates = LibraryCandidates(name);
            if (candidates == null)
                return IntPtr.Zero;
            foreach (var candidate in candidates)
            {
                // This first pass lets the OS loader search its normal paths, such as PATH or the
                // linker cache.
                if (NativeLibrary.TryLoad(candidate, out var handle))
                    return handle;
            }
            // The same candidate file names are tried again under <root>\bin, for example
            // <root>\bin\glib-2.0-0.dll.
            var root = Environment.GetEnvironmentVariable("GSTREAMER_1_0_ROOT_MSVC_X86_64");
            if (root != null)
            {
                foreach (var candidate in candidates)
                {
                    if (NativeLibrary.TryLoad(Path.Combine(root, "bin", candidate), out var handle))
                        return handle;
                }
            }
            // Returning zero makes the runtime fall back to its default probing for this name.
            return IntPtr.Zero;
        });
    }

    /// <summary>
    /// The first native call runs the resolver. If no candidate loads, the runtime throws
    /// DllNotFoundException, which this method turns into false.
    /// </summary>
    public static bool Available()
    {
        try
        {
            gst_version(out _, out _, out _, out _);
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }

    public static string VersionString()
    {
        // The nano component is discarded, so 1.22.5 with any nano value comes out as "1.22.5".
        gst_version(out var major, out var minor, out var micro, out _);
        return $"{major}.{minor}.{micro}";
    }

    /// <summary>
    /// Seeks in time format to position 0 ns. Flush drops data already queued in the pipeline, and
    /// key-unit snaps to the nearest keyframe, so playback restarts without stale frames.
    /// </summary>
    public static bool SeekToStart(nint pipeline) =>
        gst_element_seek_simple(pipeline, FormatTime, SeekFlagFlush | SeekFlagKeyUnit, 0);

    /// <summary>
    /// Extracts a boxed GValue's raw pointer (GstStructure here) via g_value_get_boxed.
    /// </summary>
    public static nint GValueGetBoxed(nint gvalue)
    {
        return g_value_get_boxed_ptr(gvalue);
    }

    public static nint GetStructureProperty(
        nint obj,
        string name,
        out GValue holder)
    {
        // holder is handed back to the caller so the boxed value stays valid while it is used.
        holder = default;
        // g_object_get_property requires the GValue already initialized to the property type.
        g_value_init(ref holder, g_type_from_name("GstStructure"));
        // The returned structure pointer stays owned by holder, so the caller must pass holder to
        // g_value_unset once the structure is no longer used.
        g_object_get_property(obj, name, ref holder);
        return g_value_get_boxed(ref holder);
    }

    /// <summary>
    /// The int is copied out before g_value_unset, so the result stays valid after the GValue is
    /// cleared.
    /// </summary>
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
    /// Reads the 32-bit message type at byte 64, so the result can be compared with MessageEos or
    /// MessageError.
    /// </summary>
    public static int MessageType(nint msg) => Marshal.ReadInt32(msg, 64); // GstMessage.type

    /// <summary>
    /// Returns "unknown error" both when gerror is null and when its message pointer is null.
    /// </summary>
    public static string GErrorMessage(nint gerror)
    {
        if (gerror == IntPtr.Zero)
            return "unknown error";
        var ptr = Marshal.ReadIntPtr(gerror, 8); // GError.message
        return Marshal.PtrToStringUTF8(ptr) ?? "unknown error";
    }

    /// <summary>
    /// GStreamer's "no timestamp" value reads here as ulong.MaxValue, and NdiOutput turns that into
    /// timecode 0.
    /// </summary>
    public static ulong BufferPts(nint buffer) => (ulong)Marshal.ReadInt64(buffer, OffPts);

    private static bool _initialized;

    /// <summary>
    /// After the first call completes, the flag makes later calls return without calling gst_init
    /// again.
    /// </summary>
    public static void EnsureInitialized()
    {
        if (_initialized)
            return;
        gst_init(IntPtr.Zero, IntPtr.Zero);
        _initialized = true;
    }

    public static bool ElementExists(string factoryName)
    {
        EnsureInitialized();
        // A non-null factory comes back with a reference held, which is released immediately
        // because only its existence matters here.
        var factory = gst_element_factory_find(factoryName);
        if (factory == IntPtr.Zero)
            return false;
        gst_object_unref(factory);
        return true;
    }

    /// <summary>
    /// Bus check for a GST_MESSAGE_ERROR: returns the error's message text if one is popped
    /// within the timeout, or null if no error message is on the bus.
    /// </summary>
    public static string? PollBusError(nint bus, ulong timeoutNs)
    {
        // Only error messages are popped, and other message types stay on the bus. A timeout of 0
        // returns at once, while ulong.MaxValue waits until an error arrives.
        var msg = gst_bus_timed_pop_filtered(bus, timeoutNs, MessageError);
        if (msg == IntPtr.Zero)
            return null;

        gst_message_parse_error(msg, out var gerror, out var debug);
        // The text is copied into a managed string before g_error_free, because GErrorMessage
        // reads memory owned by the GError.
        string text = GErrorMessage(gerror);
        if (gerror != IntPtr.Zero)
            g_error_free(gerror);
        if (debug != IntPtr.Zero)
            g_free(debug);
        // The popped message belongs to this method, so it is released here whatever the error
        // content was.
        gst_mini_object_unref(msg);
        return text;
    }
}
