/*
 * Builds several control services for the dependency-injection container from services that are
 * already registered, and hooks some of them onto other services' events. Each factory resolves
 * its dependencies from the given IServiceProvider. Many pass lambdas instead of instances, so the
 * target service, such as LicenseService or DataReceiverManager, is looked up only when the lambda
 * runs. The Wire methods resolve an already registered LWRP driver or engine and subscribe it to
 * LwrpDeviceManager events. The sync factory turns each SyncApplier hook into a call on a channel,
 * audio, encode, decode or data service.
 */
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Threading.Channels;
using Airlock.AudioDecode;
using Airlock.AudioEncode;
using Airlock.Control;
using Airlock.Control.Redundancy;
using Airlock.Control.Panel;
using Airlock.AudioIo;
using Airlock.Scripting;
using Airlock.Streaming;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi;
using Serilog;
using Serilog.Events;
using Swashbuckle.AspNetCore.SwaggerUI;

internal partial class Program
{
    /// <summary>
    /// The pattern captures the run of digits at the very start of a string: "12abc" yields group 1
    /// = "12", while "abc12" does not match at all.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(\d+)")]
    private static partial System.Text.RegularExpressions.Regex LeadingNumberRegex();

    /// <summary>
    /// Resolves T from the provider. GetRequiredService throws when no T is registered rather than
    /// returning null, so a missing registration surfaces where this factory runs.
    /// </summary>
    private static T ResolveExisting<T>(IServiceProvider sp) where T : notnull
    {
        return sp.GetRequiredService<T>();
    }

    private static LwrpSnakeEngine CreateLwrpSnakeEngine(IServiceProvider sp)
    {
        var devices = sp.GetRequiredService<LwrpDeviceManager>();
        // The engine gets the device manager's TrySend as a plain send delegate, so it can send
        // lines through the manager without holding a reference to it.
        return new LwrpSnakeEngine(
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<AuditService>(),
            devices.TrySend,
            sp.GetRequiredService<Serilog.ILogger>());
    }

    private static VideoFillScheduleService CreateVideoFillScheduleService(IServiceProvider sp)
    {
        return new VideoFillScheduleService(
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<ChannelManager>(),
            sp.GetRequiredService<AuditService>(),
            sp.GetRequiredService<Serilog.ILogger>());
    }

    private static LwrpGpoDriver WireLwrpGpoDriver(IServiceProvider sp)
    {
        // Resolves the separately registered driver, so LwrpGpoDriver needs its own registration
        // besides this factory.
        var driver = sp.GetRequiredService<LwrpGpoDriver>();
        var devices = sp.GetRequiredService<LwrpDeviceManager>();
        // Every call to this method adds another pair of handlers to the same device manager, and
        // each extra pair makes indications and session starts reach the driver once more.
        devices.IndicationReceived += driver.OnIndication;
        devices.DeviceSessionStarted += driver.OnSessionStarted;
        return driver;
    }

    private static LwrpSnakeEngine WireLwrpSnakeEngine(IServiceProvider sp)
    {
        // As with the GPO driver, the engine is resolved from its own registration, then
        // subscribed to raw lines and session starts. Each further call subscribes it again.
        var engine = sp.GetRequiredService<LwrpSnakeEngine>();
        var devices = sp.GetRequiredService<LwrpDeviceManager>();
        devices.LineReceived += engine.OnLine;
        devices.DeviceSessionStarted += engine.OnSessionStarted;
        return engine;
    }

    private static DataRouteManager CreateDataRouteManager(IServiceProvider sp)
    {
        var ch = sp.GetRequiredService<ChannelManager>();
        var audioDelay = sp.GetRequiredService<AudioDelayService>();
        var database = sp.GetRequiredService<Db>();
        // DataRouteManager receives subscription callbacks instead of the sources themselves. It
        // calls each callback with its own handler to attach that handler to receiver messages,
        // channel notifications and audio delay commands.
        return new DataRouteManager(
            database,
            sp.GetRequiredService<DataReceiverLogHub>(),
            handler =>
            {
                // DataReceiverManager is resolved when the manager invokes this callback, not when
                // the factory runs.
                sp.GetRequiredService<DataReceiverManager>().MessageReceived += handler;
            },
            handler =>
            {
                // Attaches the handler only to the runtimes in ch.Channels at the moment the
                // callback runs. A runtime added afterwards does not get it from here.
                foreach (var runtime in ch.Channels.Values)
                {
                    runtime.NotificationRaised += handler;
                }
            },
            handler =>
            {
                audioDelay.CommandSent += handler;
            },
            id =>
            {
                var runtime = ch.Get(id);
                // An unknown channel id yields null, so there is no video depth for that id.
                if (runtime == null)
                {
                    return null;
                }
                // The depth in frames is converted to milliseconds by dividing by the frame rate:
                // 150 frames at 30 fps gives 150 / 30 * 1000 = 5000 ms, and the frame duration is
                // 1000 / 30 ≈ 33.3 ms.
                return new VideoDepthInfo(
                    runtime.ActiveCore.State.ToString(),
                    runtime.ActiveCore.Depth / runtime.EffectiveFps * 1000d,
                    1000d / runtime.EffectiveFps);
            },
            id =>
            {
                var status = audioDelay.Status(id);
                // A channel whose audio delay is not running reports no audio depth, whatever its
                // stored configuration says.
                if (!status.Running)
                {
                    return null;
                }
                // The post-censor offset falls back to 0 ms when the channel record or its Audio
                // settings are missing.
                int offsetMs = database.Channels.FindById(id)?.Audio?.PostCensorOffsetMs ?? 0;
                return new AudioDepthInfo(status.State.ToString(), status.DepthMs, offsetMs);
            },
            (id, text) => sp.GetRequiredService<DataReceiverManager>().TrySend(id, text),
            sp.GetRequiredService<Serilog.ILogger>());
    }

    private static PanelTokenService CreatePanelTokenService(IServiceProvider sp)
    {
        return new PanelTokenService(
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<ConfigChangeBus>());
    }

    private static PanelControlService CreatePanelControlService(IServiceProvider sp)
    {
        // The licence feature and validity checks are lambdas, so LicenseService is consulted on
        // each call and a licence change shows up without rebuilding this service.
        return new PanelControlService(
            sp.GetRequiredService<ChannelManager>(),
            sp.GetRequiredService<AudioDelayService>(),
            sp.GetRequiredService<ChannelCommandGate>(),
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<AuditService>(),
            sp.GetRequiredService<PanelTokenService>(),
            sp.GetRequiredService<RedundancyService>(),
            sp.GetRequiredService<ConfigChangeBus>(),
            sp.GetRequiredService<ChannelLockService>(),
            flag => sp.GetRequiredService<LicenseService>().HasFeature(flag),
            () => sp.GetRequiredService<LicenseService>().Status().Valid,
            sp.GetRequiredService<Serilog.ILogger>());
    }

    private static AlarmNotifier CreateAlarmNotifier(IServiceProvider sp)
    {
        return new AlarmNotifier(
            sp.GetRequiredService<ChannelManager>(),
            sp.GetRequiredService<AudioDelayService>(),
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<AlertMailer>(),
            sp.GetRequiredService<Serilog.ILogger>(),
            sp.GetRequiredService<AudioEncodeService>(),
            sp.GetRequiredService<AudioDecodeService>(),
            sp.GetRequiredService<VideoDecodeService>(),
            sp.GetRequiredService<EncodeService>(),
            sp.GetRequiredService<AudioIoRegistry>());
    }

    private static AlarmSnapshotProvider CreateAlarmSnapshotProvider(IServiceProvider sp)
    {
        return new AlarmSnapshotProvider(
            sp.GetRequiredService<ChannelManager>(),
            sp.GetRequiredService<AudioDelayService>(),
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<AudioEncodeService>(),
            sp.GetRequiredService<AudioDecodeService>(),
            sp.GetRequiredService<VideoDecodeService>(),
            sp.GetRequiredService<EncodeService>(),
            sp.GetRequiredService<AudioIoRegistry>());
    }

    private static SnmpAgentService CreateSnmpAgentService(IServiceProvider sp)
    {
        // Licence validity is read through a lambda at each evaluation, not fixed when the agent
        // is built.
        return new SnmpAgentService(
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<AlarmSnapshotProvider>(),
            sp.GetRequiredService<ChannelManager>(),
            sp.GetRequiredService<AudioDelayService>(),
            sp.GetRequiredService<EncodeService>(),
            sp.GetRequiredService<ChannelCommandGate>(),
            sp.GetRequiredService<RedundancyService>(),
            sp.GetRequiredService<AuditService>(),
            sp.GetRequiredService<ChannelLockService>(),
            () => sp.GetRequiredService<LicenseService>().IsValid,
            sp.GetRequiredService<Serilog.ILogger>());
    }

    private static UnlicensedRuntimeLimiter CreateUnlicensedRuntimeLimiter(IServiceProvider sp)
    {
        // Whether controls are locked is asked of RedundancyService each time the lambda runs.
        // RedundancyService is not resolved while this factory runs.
        return new UnlicensedRuntimeLimiter(
            sp.GetRequiredService<LicenseService>(),
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<AuditService>(),
            sp.GetRequiredService<Serilog.ILogger>(),
            sp.GetRequiredService<DataReceiverManager>(),
            sp.GetRequiredService<ScriptEngineService>(),
            sp.GetRequiredService<AlertMailer>(),
            sp.GetRequiredService<ConfigChangeBus>(),
            () => sp.GetRequiredService<RedundancyService>().ControlsLocked,
            null);
    }

    private static SyncApplier CreateSyncApplier(IServiceProvider sp)
    {
        // These services are resolved once and captured by the hook lambdas. The hooks that
        // resolve a service inside their body look it up each time they run instead.
        var ch = sp.GetRequiredService<ChannelManager>();
        var audioDelay = sp.GetRequiredService<AudioDelayService>();
        var encode = sp.GetRequiredService<EncodeService>();
        var syncDb = sp.GetRequiredService<Db>();
        // The Set* hooks go through ch.Get(id)?., so a channel with no running runtime makes them
        // a no-op instead of throwing.
        return new SyncApplier(syncDb, new SyncApplierHooks
        {
            RestartVideoRuntime = id => ch.RestartRuntime(id),
            StopVideoRuntime = ch.StopRuntime,
            SetChannelName = (id, name) => ch.Get(id)?.SetName(name),
            SetAlertGroups = (id, groups) => ch.Get(id)?.SetAlertGroups(groups),
            SetAlarmAlertGroups = (id, groups) => ch.Get(id)?.SetAlarmAlertGroups(groups),
            SetSilenceDetect = (id, s) => ch.Get(id)?.SetSilenceDetect(s),
            SetSctePolicy = (id, s) => ch.Get(id)?.SetSctePolicy(s),
            SetAudioProcessing = (id, s) => ch.Get(id)?.SetAudioProcessing(s),
            SetLockedTo = (id, leader) => ch.Get(id)?.SetLockedTo(leader),
            LocksChanged = () => sp.GetRequiredService<ChannelLockService>().Reload(),
            AudioEnable = id =>
            {
                // A failing enable is logged as a warning through the static Serilog logger rather
                // than thrown, so one channel's audio failure does not escape the sync step that
                // called the hook.
                try
                {
                    audioDelay.Enable(id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "sync: audio enable failed for ch {Ch}", id);
                }
            },
            AudioDisable = audioDelay.DisableAsync,
            AudioReconfigure = id => audioDelay.SetConfigAsync(id, syncDb.Channels.FindById(id).Audio),
            EncodeEnable = encode.Enable,
            EncodeDisable = encode.DisableAsync,
            EncodeReconfigure = encode.ReconfigureAsync,
            EncodeAudioProc = (id, s) =>
            {
                // Null audio-processing settings are dropped before they reach the encode service.
                // The audio encode hook below passes its settings on without this check.
                if (s != null)
                {
                    encode.PushAudioProcessing(id, s);
                }
            },
            AudioEncodeEnable = id => sp.GetRequiredService<AudioEncodeService>().Enable(id),
            AudioEncodeDisable = id => sp.GetRequiredService<AudioEncodeService>().DisableAsync(id),
            AudioEncodeReconfigure = id => sp.GetRequiredService<AudioEncodeService>().ReconfigureAsync(id),
            AudioEncodeAudioProc = (id, s) => sp.GetRequiredService<AudioEncodeService>().PushAudioProcessing(id, s),
            AudioDecodeEnable = id => sp.GetRequiredService<AudioDecodeService>().Enable(id),
            AudioDecodeDisable = id => sp.GetRequiredService<AudioDecodeService>().DisableAsync(id),
            AudioDecodeReconfigure = id => sp.GetRequiredService<AudioDecodeService>().ReconfigureAsync(id),
            AudioDecodeAudioProc = (id, s) => sp.GetRequiredService<AudioDecodeService>().SetAudioProcessing(id, s, "sync", "sync-applier"),
            VideoDecodeEnable = id => sp.GetRequiredService<VideoDecodeService>().Enable(id),
            VideoDecodeDisable = id => sp.GetRequiredService<VideoDecodeService>().DisableAsync(id),
            VideoDecodeReconfigure = id => sp.GetRequiredService<VideoDecodeService>().ReconfigureAsync(id),
            ReconcileDataReceivers = () => sp.GetRequiredService<DataReceiverManager>().Reconcile(),
            ReconcileDataRoutes = () => sp.GetRequiredService<DataRouteManager>().Reconcile(),
            ReconcileDataChannels = () => sp.GetRequiredService<DataChannelEndpointService>().Reconcile(),
            ReconcileLwrp = () => sp.GetRequiredService<LwrpDeviceManager>().Reconcile(),
            ScriptsChanged = () => sp.GetRequiredService<ScriptEngineService>().ScriptsChanged(null),
        },
        sp.GetRequiredService<AuditService>(),
        sp.GetRequiredService<Serilog.ILogger>());
    }

    private static RedundancyService CreateRedundancyService(IServiceProvider sp)
    {
        // RedundancyService gets licence feature checks as a lambda, so LicenseService is resolved
        // when a feature is queried, not while this service is constructed.
        return new RedundancyService(
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<AuditService>(),
            flag => sp.GetRequiredService<LicenseService>().HasFeature(flag),
            sp.GetRequiredService<Serilog.ILogger>());
    }

    private static RtpDataCarriageService CreateRtpDataCarriageService(IServiceProvider sp)
    {
        // The carriage service takes the LWRP device manager and GPO driver directly, along with
        // the audio encode/decode and data receiver services. All of them are resolved when this
        // factory runs.
        return new RtpDataCarriageService(
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<LwrpDeviceManager>(),
            sp.GetRequiredService<AudioEncodeService>(),
            sp.GetRequiredService<AudioDecodeService>(),
            sp.GetRequiredService<DataReceiverManager>(),
            sp.GetRequiredService<LwrpGpoDriver>(),
            sp.GetRequiredService<Serilog.ILogger>());
    }
}
