namespace Airlock.Streaming;

/// <summary>
/// An output that can report a monitoring snapshot.
/// </summary>
public interface IHasMonitoringStatus
{
    OutputMonitoringStatus ToMonitoringStatus();
}
