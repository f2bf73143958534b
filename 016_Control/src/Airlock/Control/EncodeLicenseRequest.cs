namespace Airlock.Control;

/// <summary>Assigns (true) or releases (false) a licence seat for one encoder, decoder or delay channel.</summary>
public record EncodeLicenseRequest(bool Assigned);
