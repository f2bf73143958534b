namespace Airlock.Scripting;

/// <summary>
/// Every reason a script's named entry points can fire. Used to route incoming events
/// to the right entry-point check; readable in the UI for filtering and logging.
/// </summary>
public enum ScriptTriggerKind
{
    /// <summary>User clicked Run / pressed the operator hotkey / completed Confirm.</summary>
    Manual,
    /// <summary>Application has just started. Fires once per run.</summary>
    Startup,
    /// <summary>Application is shutting down.</summary>
    Shutdown,
    /// <summary>Channel state transition (source/template change, mode change).</summary>
    ChannelEvent,
    /// <summary>External mark-value change (GPI on a data line, OSC, MIDI).</summary>
    Gpi,
    /// <summary>Timer dispatch scheduled by a script.</summary>
    Timer,
    /// <summary>Wall-clock schedule trigger.</summary>
    Schedule,
    /// <summary>Audio-mixer lifecycle/bus event (delay begun, exit, cough, mode, tap settle).</summary>
    AudioEvent,
    /// <summary>Encoder state transition (start/stop/reconfigure/alarm).</summary>
    EncoderEvent,
    /// <summary>
    /// Unlike ScriptLanguage, this enum has no string converter. If its values are stored or sent
    /// as numbers, inserting a member above the last one shifts every later value.
    /// </summary>
    DataReceived,
    DataClientEvent,
    DataDelayed,
    Status,
    ScriptCompleted,
    ScteReceived,
    ScteAired,
    ScriptDelayed,
    AudioEncoderEvent,
    AudioDecoderEvent,
    VideoDecoderEvent,
    // Trigger kinds a script can attach to.
    Tick,
    OnStart,
    OnStop,
    OnAlarm,
    OnError,
    Admin,
}
