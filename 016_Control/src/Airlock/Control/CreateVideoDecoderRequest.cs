namespace Airlock.Control;

/// <summary>Create-side request for a video decoder: only the name; the decoder starts with the
/// default config and its NDI output named after it.</summary>
public record CreateVideoDecoderRequest(string Name);
