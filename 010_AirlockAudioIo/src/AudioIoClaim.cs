namespace Airlock.AudioIo;

/// <summary>
/// What gets claimed as a TDM lane for an instance: the span of device channels
/// (offset and count) it occupies, and who owns the claim.
/// </summary>
public readonly record struct AudioIoClaim(string ObjectId, string Owner, int ChannelOffset, int Channels);
