using Airlock.Engine;

namespace Airlock.Control.Redundancy;

/// <summary>
/// What <see cref="SyncApplier"/> does to this node's running engines after it stored a
/// replicated change: enable, disable, reconfigure or live-update a runtime, and reconcile the
/// managers that read their rows themselves. The host wires each one to its service.
/// </summary>
public sealed class SyncApplierHooks
{
    public Action<int> RestartVideoRuntime { get; init; } = _ => { };
    public Action<int> StopVideoRuntime { get; init; } = _ => { };
    public Action<int, string> SetChannelName { get; init; } = (_, _) => { };
    public Action<int, List<string>> SetAlertGroups { get; init; } = (_, _) => { };
    public Action<int, List<string>> SetAlarmAlertGroups { get; init; } = (_, _) => { };
    public Action<int, SilenceDetectSettings> SetSilenceDetect { get; init; } = (_, _) => { };
    public Action<int, SctePolicySettings> SetSctePolicy { get; init; } = (_, _) => { };
    public Action<int, AudioProcessingSettings> SetAudioProcessing { get; init; } = (_, _) => { };
    public Action<int, int?> SetLockedTo { get; init; } = (_, _) => { };
    public Action LocksChanged { get; init; } = () => { };

    public Action<int> AudioEnable { get; init; } = _ => { };
    public Func<int, Task> AudioDisable { get; init; } = _ => Task.CompletedTask;
    public Func<int, Task> AudioReconfigure { get; init; } = _ => Task.CompletedTask;

    public Action<int> EncodeEnable { get; init; } = _ => { };
    public Func<int, Task> EncodeDisable { get; init; } = _ => Task.CompletedTask;
    public Func<int, Task> EncodeReconfigure { get; init; } = _ => Task.CompletedTask;
    public Action<int, AudioProcessingSettings?> EncodeAudioProc { get; init; } = (_, _) => { };

    public Action<int> AudioEncodeEnable { get; init; } = _ => { };
    public Func<int, Task> AudioEncodeDisable { get; init; } = _ => Task.CompletedTask;
    public Func<int, Task> AudioEncodeReconfigure { get; init; } = _ => Task.CompletedTask;
    public Action<int, AudioProcessingSettings?> AudioEncodeAudioProc { get; init; } = (_, _) => { };

    public Action<int> AudioDecodeEnable { get; init; } = _ => { };
    public Func<int, Task> AudioDecodeDisable { get; init; } = _ => Task.CompletedTask;
    public Func<int, Task> AudioDecodeReconfigure { get; init; } = _ => Task.CompletedTask;
    public Action<int, AudioProcessingSettings?> AudioDecodeAudioProc { get; init; } = (_, _) => { };

    public Action<int> VideoDecodeEnable { get; init; } = _ => { };
    public Func<int, Task> VideoDecodeDisable { get; init; } = _ => Task.CompletedTask;
    public Func<int, Task> VideoDecodeReconfigure { get; init; } = _ => Task.CompletedTask;

    public Action ReconcileDataReceivers { get; init; } = () => { };
    public Action ReconcileDataRoutes { get; init; } = () => { };
    public Action ReconcileDataChannels { get; init; } = () => { };
    public Action ReconcileLwrp { get; init; } = () => { };
    public Action ScriptsChanged { get; init; } = () => { };

    /// <summary>This node's folder for a replicated video fill (the files the sync client fetched).</summary>
    public Func<string, string> LocalFillPath { get; init; } = MediaSyncService.LocalFillPath;
    /// <summary>This node's file for a replicated audio fill.</summary>
    public Func<string, string> LocalAudioFillPath { get; init; } = MediaSyncService.LocalAudioFillPath;
}
