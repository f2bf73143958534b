namespace Airlock.Control;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Airlock.Engine;
using Airlock.Streaming.Livewire;
using Microsoft.Extensions.Hosting;
using Serilog;

/// <summary>
/// The Livewire clock receiver: listens on the fast- or slow-rate clock group, feeds <see cref="LivewireClockSlave"/>, and serves the
/// result to the engines.
/// </summary>
public sealed class LivewireClockService : BackgroundService
{
    private Db _db;
    private Serilog.ILogger _log;
    private volatile LivewireClockSlave? _slave;
    private volatile bool _enabled;

    /// <summary>Stats shaped the way the engines (and the dashboard) expect; a disabled or packet-less state reports a NoClock slave so consumers fall back cleanly.</summary>
    public ClockStats Stats => _slave?.GetStats() ?? new ClockStats
    {
        Source = ClockSourceKind.NoClock, State = ClockState.Unlocked, ReferenceAgeMs = double.MaxValue,
        MasterDescription = _enabled ? "no clock packets seen" : "Livewire clock following disabled"
    };

    /// <summary>
    /// Whether the service is following the clock at all, as read from the settings at startup.
    /// </summary>
    public bool Enabled => _enabled;

    /// <summary>
    /// The master clock's media sample counter, or <c>null</c> while none is available.
    /// </summary>
    public long? MediaSampleCounter => _slave is { } s && s.TryGetMediaSampleCounter(out var c) ? c : null;

    public LivewireClockService(Db db, Serilog.ILogger log) { _db = db; _log = log; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // A missing clock section falls back to default settings; an empty interface means every
        // interface, so later code can read its Length without a null check.
        var settings = _db.GetSettings().LivewireClock ?? new LivewireClockSettings();
        settings.Interface ??= "";
        // Set before the early return so Stats can tell "disabled" apart from "enabled but no
        // packets yet".
        _enabled = settings.Enabled;
        if (!settings.Enabled)
        {
            _log.Information("Livewire clock following disabled");
            return;
        }
        var group = LwClock.GroupFor(settings.Fast);
        var port = LwClock.PortFor(settings.Fast);
        if (MulticastNic.PinWarning(settings.Interface, $"Livewire clock {group}:{port}") is { } routeWarning) _log.Warning("{Warning}", routeWarning);
        UdpClient udp;
        try
        {
            udp = new UdpClient();
            // ReuseAddress lets another listener on this host bind the same clock port alongside
            // this one.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            JoinGroup(udp, group, settings.Interface);
        }
        catch (Exception ex) when (ex is SocketException or FormatException)
        {
            // A bind or join failure leaves _slave null, so Stats keeps reporting NoClock and the
            // engines fall back.
            _log.Error(ex, "Livewire clock: cannot bind {Group}:{Port} — clock following disabled", group, port);
            return;
        }
        var slave = new LivewireClockSlave(48000, null, true);
        slave.StateChanged += (_, e) => _log.Information("Livewire clock {Prev} -> {Cur}{Reason}", e.Previous, e.Current, e.Reason is null ? "" : " (" + e.Reason + ")");
        // Published only after the StateChanged handler is attached, so no transition goes
        // unlogged.
        _slave = slave;
        _log.Information("Livewire clock following {Group}:{Port} on {Iface}", group, port, settings.Interface.Length > 0 ? settings.Interface : "all interfaces");

        // Wall-second Ticks.
        _ = Task.Run(async () =>
        {
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
                while (await timer.WaitForNextTickAsync(ct)) slave.Tick();
            }
            catch (OperationCanceledException) { }
        }, ct);

        // Dedicated receive thread, so Ingest timing does not depend on other threads' load.
        udp.Client.ReceiveTimeout = 250; // so StopAsync can unblock it
        // The receive thread owns Ingest; the arrival timestamp is taken right after Receive
        // returns, so thread priority directly affects timing jitter.
        var rxThread = new Thread(() => ReceiveLoop(udp, slave, ct)) { IsBackground = true, Name = "livewire-clock-rx", Priority = ThreadPriority.Highest };
        rxThread.Start();

        // The service just waits here until shutdown; all work runs on the timer task and the
        // receive thread.
        try { await Task.Delay(Timeout.Infinite, ct); }
        catch (OperationCanceledException) { }
        finally
        {
            // Clearing _slave first makes Stats fall back to NoClock while teardown runs.
            _slave = null;
            // Closing the socket makes a blocked Receive throw ObjectDisposedException, which ends
            // the loop before the Join below.
            try { udp.Close(); } catch { }
            // The Join is bounded, so a stuck thread cannot hang shutdown beyond two seconds.
            rxThread.Join(TimeSpan.FromSeconds(2));
            udp.Dispose();
        }
    }

    private void ReceiveLoop(UdpClient udp, LivewireClockSlave slave, CancellationToken ct)
    {
        if (RealtimeScheduling.TryElevateCurrentThreadFifo(20, out var how)) _log.Information("Livewire clock: receive thread at {Detail}", how);
        else _log.Warning("Livewire clock: receive thread at normal priority ({Detail}) — the servo may flap under CPU load", how);
        // Receive overwrites this endpoint with the sender's address, which the first-datagram log
        // then prints.
        var any = new IPEndPoint(IPAddress.Any, 0);
        bool first = true;
        long recvErrors = 0;
        while (!ct.IsCancellationRequested)
        {
            byte[] data;
            // With the 250 ms ReceiveTimeout this returns at least four times a second, so the
            // cancellation check runs even when no packets arrive.
            try { data = udp.Receive(ref any); }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.WouldBlock or SocketError.TimedOut) { continue; }
            // Transient recv errors must not kill the receive thread. Count, log the first few and then periodically, back off briefly, and keep receiving;
            // only a disposed socket ends the loop.
            catch (SocketException ex) { recvErrors++; if (recvErrors <= 3 || recvErrors % 1000 == 0) _log.Warning(ex, "Livewire clock: receive failed ({Count} so far, {Err})", recvErrors, ex.SocketErrorCode); try { Thread.Sleep(20); } catch { } continue; }
            catch (ObjectDisposedException) { break; }
            // The timestamp is taken before any logging, so the one-time log line never delays the
            // arrival time passed to Ingest.
            var arrivalNanos = MonotonicClock.Nanos;
            if (first) { first = false; _log.Information("Livewire clock: first datagram from {From} ({Bytes} bytes)", any, data.Length); }
            slave.Ingest(data, arrivalNanos);
        }
    }

    private static void JoinGroup(UdpClient udp, IPAddress group, string iface)
    {
        // An interface given as an IP address pins the join to that local address; any other
        // non-empty value falls through to joining on every interface.
        if (!string.IsNullOrEmpty(iface) && IPAddress.TryParse(iface, out var local)) { udp.JoinMulticastGroup(group, local); return; }
        // Join on every operational IPv4 interface.
        int joined = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            foreach (var ua in nic.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                // One address refusing the join does not stop joins on the others.
                try { udp.JoinMulticastGroup(group, ua.Address); joined++; } catch (SocketException) { /* not multicast-capable — skip */ }
            }
        }
        // If no interface accepted the join, join on the OS default interface so the socket is
        // still a member somewhere.
        if (joined == 0) udp.JoinMulticastGroup(group);
    }
}
