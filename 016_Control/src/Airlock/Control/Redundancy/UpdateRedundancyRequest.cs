namespace Airlock.Control.Redundancy;

/// <summary>A change to the redundancy configuration; a null field leaves its value as it is.</summary>
public record UpdateRedundancyRequest(
    string? Role = null,
    string? MasterHost = null,
    int? MasterPort = null,
    string? Key = null);
