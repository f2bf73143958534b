/*
 * Declares managed copies of the NDI native enums and sequential-layout structs, plus a static
 * class of P/Invoke entry points into the NDI runtime. Ndi's static constructor installs a
 * DllImport resolver before any of its extern methods first runs. The resolver maps the library
 * name to a file found through environment variables or install folders on Windows, and through
 * shared-library names elsewhere. Callers pass the structs by ref to create finder, receiver and
 * sender handles and to exchange frames. Each capture has a matching free call and each handle a
 * matching destroy.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Airlock.Interop;

public enum FourCC_video_type_e
{
    FourCC_video_type_UYVY = 1498831189,
    FourCC_video_type_BGRA = 1095911234,
    FourCC_video_type_BGRX = 1481787202,
    FourCC_video_type_RGBA = 1094862674,
    FourCC_video_type_RGBX = 1480738642,
}

public enum FourCC_audio_type_e
{
    FourCC_audio_type_FLTP = 1884572742,
}

public enum frame_format_type_e
{
    frame_format_type_progressive = 1,
    frame_format_type_interleaved = 0,
    frame_format_type_field_0 = 2,
    frame_format_type_field_1 = 3,
}

public enum frame_type_e
{
    frame_type_none = 0,
    frame_type_video = 1,
    frame_type_audio = 2,
    frame_type_metadata = 3,
    frame_type_error = 4,
    frame_type_status_change = 100,
}

public enum recv_color_format_e
{
    recv_color_format_BGRX_BGRA = 0,
    recv_color_format_UYVY_BGRA = 1,
    recv_color_format_RGBX_RGBA = 2,
    recv_color_format_UYVY_RGBA = 3,
    recv_color_format_fastest = 100,
    recv_color_format_best = 101,
}

public enum recv_bandwidth_e
{
    recv_bandwidth_metadata_only = -10,
    recv_bandwidth_audio_only = 10,
    recv_bandwidth_lowest = 0,
    recv_bandwidth_highest = 100,
}

/// <summary>
/// Sequential layout maps fields to native memory in declaration order, so the order and types here
/// must match the native struct exactly; reordering or resizing a field would shift every field
/// after it.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct video_frame_v2_t
{
    public int xres;
    public int yres;
    public FourCC_video_type_e FourCC;
    public int frame_rate_N;
    public int frame_rate_D;
    public float picture_aspect_ratio;
    public frame_format_type_e frame_format_type;
    public long timecode;
    public IntPtr p_data;
    public int line_stride_in_bytes;
    public IntPtr p_metadata;
    public long timestamp;
}

[StructLayout(LayoutKind.Sequential)]
public struct audio_frame_v3_t
{
    public int sample_rate;
    public int no_channels;
    public int no_samples;
    public long timecode;
    public FourCC_audio_type_e FourCC;
    public IntPtr p_data;
    public int channel_stride_in_bytes;
    public IntPtr p_metadata;
    public long timestamp;

    /// <summary>
    /// This parameterless struct constructor runs only for an explicit new audio_frame_v3_t(); a
    /// default value leaves FourCC at 0 rather than FLTP.
    /// </summary>
    public audio_frame_v3_t()
    {
        sample_rate = 0;
        no_channels = 0;
        no_samples = 0;
        timecode = 0;
        p_data = IntPtr.Zero;
        channel_stride_in_bytes = 0;
        p_metadata = IntPtr.Zero;
        timestamp = 0;
        FourCC = FourCC_audio_type_e.FourCC_audio_type_FLTP;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct metadata_frame_t
{
    public int length;
    public long timecode;
    public IntPtr p_data;
}

[StructLayout(LayoutKind.Sequential)]
public struct find_create_t
{
    /// <summary>
    /// Marshalled as one byte because default bool marshalling uses a four-byte value, which would
    /// shift p_groups and p_extra_ips.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool show_local_sources;
    public IntPtr p_groups;
    public IntPtr p_extra_ips;
}

[StructLayout(LayoutKind.Sequential)]
public struct source_t
{
    /// <summary>
    /// These are raw pointers, so no string conversion happens during marshalling; whoever fills
    /// them supplies the unmanaged memory.
    /// </summary>
    public IntPtr p_ndi_name;
    public IntPtr p_url_address;
}

[StructLayout(LayoutKind.Sequential)]
public struct recv_create_v3_t
{
    public source_t source_to_connect_to;
    public recv_color_format_e color_format;
    public recv_bandwidth_e bandwidth;
    /// <summary>
    /// One-byte bool for the same layout reason as in find_create_t, keeping p_ndi_recv_name at its
    /// native offset.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool allow_video_fields;
    public IntPtr p_ndi_recv_name;
}

[StructLayout(LayoutKind.Sequential)]
public struct send_create_t
{
    public IntPtr p_ndi_name;
    public IntPtr p_groups;
    /// <summary>
    /// Both flags are one-byte bools so that clock_audio sits directly after clock_video, as in the
    /// native struct.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool clock_video;
    [MarshalAs(UnmanagedType.I1)]
    public bool clock_audio;
}

public static class Ndi
{
    /// <summary>
    /// Every DllImport below names this string, and the resolver matches on it; on non-Windows
    /// systems the actual file comes from the fallback list instead.
    /// </summary>
    private const string LibraryName = "Processing.NDI.Lib.x64";

    /// <summary>
    /// An explicit static constructor runs before the first call to any static member, extern
    /// methods included, so the resolver is in place before the first native call.
    /// </summary>
    static Ndi()
    {
        // Only one resolver can be set per assembly; a second SetDllImportResolver call for this
        // assembly throws InvalidOperationException.
        NativeLibrary.SetDllImportResolver(typeof(Ndi).Assembly, (name, asm, path) =>
        {
            if (name != LibraryName)
            {
                // Returning IntPtr.Zero hands other library names back to the runtime's default
                // probing.
                return IntPtr.Zero;
            }

            if (OperatingSystem.IsWindows())
            {
                // Candidates are tried in order, with environment variables before fixed folders,
                // and the first one that loads wins; an unset variable yields null and is skipped.
                foreach (var candidate in new[]
                {
                    Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V6"),
                    Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V5"),
                    @"C:\Program Files\NDI\NDI 6 Tools\Runtime",
                    @"C:\Program Files\NDI\NDI 5 Tools\Runtime",
                    @"C:\Program Files\NDI\NDI 6 Runtime\v6",
                    @"C:\Program Files\NDI\NDI 5 Runtime\v5",
                })
                {
                    if (string.IsNullOrEmpty(candidate))
                    {
                        continue;
                    }

                    var full_path = Path.Combine(candidate, "Processing.NDI.Lib.x64.dll");
                    if (NativeLibrary.TryLoad(full_path, asm, path, out var handle))
                    {
                        return handle;
                    }
                }

                // When no candidate loads, Zero makes the runtime try its default search for the
                // plain library name, which can still find a copy on the normal search path.
                return IntPtr.Zero;
            }

            // Versioned Linux names come first, the unversioned name next, and the macOS name
            // last, each resolved through the system loader's search paths.
            foreach (var fallback in new[] { "libndi.so.6", "libndi.so.5", "libndi.so", "libndi.dylib" })
            {
                if (NativeLibrary.TryLoad(fallback, asm, path, out var handle))
                {
                    return handle;
                }
            }

            return IntPtr.Zero;
        });
    }

    [DllImport(LibraryName, EntryPoint = "NDIlib_initialize")]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool initialize();

    [DllImport(LibraryName, EntryPoint = "NDIlib_destroy")]
    public static extern void destroy();

    [DllImport(LibraryName, EntryPoint = "NDIlib_find_create_v2")]
    public static extern IntPtr find_create_v2(ref find_create_t create);

    [DllImport(LibraryName, EntryPoint = "NDIlib_find_get_current_sources")]
    public static extern IntPtr find_get_current_sources(IntPtr finder, out uint no_sources);

    [DllImport(LibraryName, EntryPoint = "NDIlib_find_wait_for_sources")]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool find_wait_for_sources(IntPtr finder, uint timeout_ms);

    [DllImport(LibraryName, EntryPoint = "NDIlib_find_destroy")]
    public static extern void find_destroy(IntPtr finder);

    [DllImport(LibraryName, EntryPoint = "NDIlib_recv_create_v3")]
    public static extern IntPtr recv_create_v3(ref recv_create_v3_t create);

    [DllImport(LibraryName, EntryPoint = "NDIlib_recv_connect")]
    public static extern void recv_connect(IntPtr recv, ref source_t source);

    /// <summary>
    /// The return value tells which of the three structs, if any, was filled, so only that one
    /// should be read and then passed to its matching free call.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "NDIlib_recv_capture_v3")]
    public static extern frame_type_e recv_capture_v3(
        IntPtr recv,
        ref video_frame_v2_t video,
        ref audio_frame_v3_t audio,
        ref metadata_frame_t metadata,
        uint timeout_ms);

    /// <summary>
    /// Each free call takes the same receiver handle and the struct that recv_capture_v3 filled.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "NDIlib_recv_free_video_v2")]
    public static extern void recv_free_video_v2(IntPtr recv, ref video_frame_v2_t video);

    [DllImport(LibraryName, EntryPoint = "NDIlib_recv_free_audio_v3")]
    public static extern void recv_free_audio_v3(IntPtr recv, ref audio_frame_v3_t audio);

    [DllImport(LibraryName, EntryPoint = "NDIlib_recv_free_metadata")]
    public static extern void recv_free_metadata(IntPtr recv, ref metadata_frame_t metadata);

    [DllImport(LibraryName, EntryPoint = "NDIlib_recv_destroy")]
    public static extern void recv_destroy(IntPtr recv);

    [DllImport(LibraryName, EntryPoint = "NDIlib_send_create")]
    public static extern IntPtr send_create(ref send_create_t create);

    /// <summary>
    /// The asynchronous variant, as opposed to send_send_video_v2 below, which sends the same
    /// struct synchronously.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "NDIlib_send_send_video_async_v2")]
    public static extern void send_send_video_async_v2(IntPtr send, ref video_frame_v2_t video);

    [DllImport(LibraryName, EntryPoint = "NDIlib_send_send_video_v2")]
    public static extern void send_send_video_v2(IntPtr send, ref video_frame_v2_t video);

    [DllImport(LibraryName, EntryPoint = "NDIlib_send_send_audio_v3")]
    public static extern void send_send_audio_v3(IntPtr send, ref audio_frame_v3_t audio);

    [DllImport(LibraryName, EntryPoint = "NDIlib_send_send_metadata")]
    public static extern void send_send_metadata(IntPtr send, ref metadata_frame_t metadata);

    [DllImport(LibraryName, EntryPoint = "NDIlib_send_destroy")]
    public static extern void send_destroy(IntPtr send);
}
