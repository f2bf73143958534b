/*
 * Reports audio device availability as JSON strings. ListDriversJson always includes ALSA capture
 * and playback PCM lists, and adds ASIO driver names only on Windows; if ASIO enumeration throws,
 * the message goes in an Error field instead of the exception escaping. DescribeDriverJson opens
 * one named ASIO driver on a dedicated STA background thread to read its input and output channel
 * names, and waits at most five seconds for it. Both methods share one serializer configuration,
 * so their JSON has the same naming and null handling.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Airlock.Engine;
using NAudio.Wave;

namespace Airlock.AudioDelay;

/// <summary>ASIO driver/channel enumeration, reported as JSON.</summary>
public static class AsioProbe
{
    /// <summary>
    /// Web defaults give camelCase property names, and because null values are not written, a
    /// successful result has no error key at all.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    public sealed record Channel(int Index, string Name);

    public sealed record DriverList(string[] Drivers, AlsaProbe.AlsaPcm[] AlsaInputs,
        AlsaProbe.AlsaPcm[] AlsaOutputs, string? Error = null);
    public sealed record DriverInfo(string Driver, Channel[] Inputs, Channel[] Outputs,
        string? Error = null);

    public static string ListDriversJson()
    {
        // ALSA PCMs are listed on every platform; ASIO drivers only on Windows.
        var inputs = AlsaProbe.ListCaptureDevices();
        var outputs = AlsaProbe.ListPlaybackDevices();
        if (!OperatingSystem.IsWindows())
            return JsonSerializer.Serialize(new DriverList(Array.Empty<string>(), inputs, outputs), Json);
        // If GetDriverNames throws, the ALSA lists are still returned, alongside the exception
        // message.
        try { return JsonSerializer.Serialize(new DriverList(AsioOut.GetDriverNames(), inputs, outputs), Json); }
        catch (Exception e) { return JsonSerializer.Serialize(new DriverList(Array.Empty<string>(), inputs, outputs, e.Message), Json); }
    }

    public static string DescribeDriverJson(string name)
    {
        // The empty channel arrays are the default, so every error path still reports the
        // requested driver name.
        var info = new DriverInfo(name, Array.Empty<Channel>(), Array.Empty<Channel>());
        if (!OperatingSystem.IsWindows())
            return JsonSerializer.Serialize(info with { Error = "ASIO is Windows-only" }, Json);

        Exception? fault = null;
        // ASIO belongs on an STA thread, and opening a driver can block —
        // a probe must never hang forever.
        var worker = new Thread(() =>
        {
            try
            {
                using var asio = new AsioOut(name);
                // info is replaced only after both channel arrays are fully built, so a throw
                // partway through leaves the empty default in place.
                info = new DriverInfo(name,
                    Enumerable.Range(0, asio.DriverInputChannelCount)
                        .Select(i => new Channel(i, asio.AsioInputChannelName(i))).ToArray(),
                    Enumerable.Range(0, asio.DriverOutputChannelCount)
                        .Select(i => new Channel(i, asio.AsioOutputChannelName(i))).ToArray());
            }
            catch (Exception e) { fault = e; }
        }) { IsBackground = true, Name = "asio-probe" };
        // Apartment state can only be set before Start is called.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        // On timeout the thread is left running; IsBackground keeps it from holding the process
        // open.
        if (!worker.Join(5000))
            return JsonSerializer.Serialize(info with { Error = "driver did not respond within 5s" }, Json);
        // A successful Join makes the worker's writes to fault and info visible here.
        if (fault != null)
            return JsonSerializer.Serialize(info with { Error = fault.Message }, Json);
        return JsonSerializer.Serialize(info, Json);
    }
}
