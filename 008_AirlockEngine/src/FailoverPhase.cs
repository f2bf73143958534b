namespace Airlock.Engine;

/// <summary>Where relay failover stands (see <see cref="FailoverMonitor"/>).</summary>
public enum FailoverPhase { Standby, PassThrough, AwaitingFailback }

/// <summary>What the caller of <see cref="FailoverMonitor.Poll"/> must do.</summary>
public enum FailoverAction { None, EngagePassThrough, Yield }

/// <summary>Watchdog state kept in the heartbeat file's header (0 = Normal in a fresh file).</summary>
public enum WatchdogState { Normal, Inert }
