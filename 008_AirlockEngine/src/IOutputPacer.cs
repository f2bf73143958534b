namespace Airlock.Engine;

/// <summary>What the pacer tells the output loop to do with the current moment.</summary>
public enum PacerAction { Ignore, Defer, Emit }

/// <summary>Decides when the next output frame is emitted.</summary>
public interface IOutputPacer
{
    /// <summary>Time of the next deadline; long.MaxValue before the first emit.</summary>
    long NextWakeTicks { get; }
    PacerAction OnInputFrame(long nowTicks);
    PacerAction OnDeadline(long nowTicks);
}
