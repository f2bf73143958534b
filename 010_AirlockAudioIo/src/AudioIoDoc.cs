using System.Net;
using System.Net.Sockets;

namespace Airlock.AudioIo;

/// <summary>
/// One audio-I/O instance: a physical device but no pipeline wiring.
/// A device's channels can be sliced by more than one instance — an extension
/// contributes the second half of a card as its own input — through
/// <see cref="BaseOffset"/> (the first channel this instance maps onto).
/// <c>baseOffset = 0, channels = card width</c> reproduces the old whole-card card.
/// </summary>
public class AudioIoDoc
{
    /// <summary>
    /// The first device channel this instance maps onto (0..255).
    /// </summary>
    public int BaseOffset { get; set; }

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// "input" or "output".
    /// </summary>
    public string Direction { get; set; } = "input";
    /// <summary>
    /// "alsa", "asio", "sim" or "aes67". The "sim" backend is the in-process dev simulator:
    /// it feeds a synthetic tone (input) or swallows audio (output) — giving tests
    /// and the standalone dev client an audio path with no audio hardware.
    ///
    /// Backends, when there are more than two: BECAUSE an input slices a device's
    /// channels rather than owning the device, a new backend is registered with
    /// <c>AudioCaptureHub.RegisterBackend</c> as a factory returning an
    /// <see cref="Engine.ICaptureDevice"/> — e.g. WASAPI or CoreAudio, wrapping their
    /// shared/exclusive-mode quirks behind that one interface.
    ///
    /// "aes67" is the network audio backend described on the properties below: a
    /// virtual device whose domain is a multicast group.
    /// </summary>
    public string Backend { get; set; } = "alsa";
    /// <summary>
    /// ALSA device, e.g. "hw:0,0" or "hw:USB" — or the ASIO device's name.
    /// Not required for the simulator or for an "aes67" instance, neither of
    /// which has a native device behind it.
    /// </summary>
    public string DeviceName { get; set; } = "";
    public int SampleRate { get; set; } = 48000;
    /// <summary>
    /// Width of the whole device; to a device-slicing input, the channels its
    /// capture stream delivers. For an AES67 receiver it is the sender's width
    /// and must match the SDP — the wrong width mis-strides every frame of RTP.
    /// </summary>
    public int Channels { get; set; } = 2;
    /// <summary>
    /// The SDP text an "aes67" input parses for the origin address, port and
    /// stream format. Inline rather than a fetched URL, so the upload needs no
    /// network access at all.
    /// </summary>
    public string Aes67Sdp { get; set; } = "";
    /// <summary>
    /// "aes67" outputs only: the multicast group this output transmits to
    /// (224.0.0.0/4).
    /// </summary>
    public string Aes67Address { get; set; } = "";
    /// <summary>
    /// "aes67" outputs only: the RTP/UDP port. Any even port 1024..65534 works —
    /// receivers are told the port by this output's own SAP announce (RFC 2974).
    /// </summary>
    public int Aes67Port { get; set; } = 5004;
    /// <summary>
    /// "aes67" outputs only: the per-output SAP announce toggle (RFC 2974).
    /// On by default.
    /// </summary>
    public bool Aes67SapAnnounce { get; set; } = true;
    /// <summary>
    /// "aes67" outputs only: the sender profile — one of "aes67",
    /// "livewire-live" or "livewire-standard". Empty means "aes67".
    /// </summary>
    public string Aes67Profile { get; set; } = "aes67";
    /// <summary>
    /// "aes67" only: the network interface the stream runs on. Must not
    /// contain double quotes.
    /// </summary>
    public string Aes67Interface { get; set; } = "";
    /// <summary>
    /// "aes67" inputs only: the link offset (RFC 7273) in milliseconds — what
    /// the receiver buffers for future packets. 3..200.
    /// </summary>
    public int Aes67LinkOffsetMs { get; set; } = 20;

    /// <summary>
    /// Structural validity. Returns the first problem or null when valid.
    /// </summary>
    public string? Validate()
    {
        // A null string property becomes empty here, so every check below and SameCard compare
        // strings rather than meeting null.
        Name ??= "";
        Direction ??= "";
        Backend ??= "";
        DeviceName ??= "";
        Aes67Sdp ??= "";
        Aes67Interface ??= "";
        // An empty profile is rewritten to "aes67" before the output check further down, so empty
        // passes as the property comment promises.
        if (string.IsNullOrEmpty(Aes67Profile)) Aes67Profile = "aes67";

        // Checks run in a fixed order and return at the first failure, so a document with several
        // problems reports only the earliest one.
        if (string.IsNullOrWhiteSpace(Name)) return "name is required";
        if (Direction != "input" && Direction != "output") return "direction must be input or output";
        if (Backend is not ("alsa" or "asio" or "sim" or "aes67")) return "backend must be alsa, asio, sim or aes67";
        // Only "sim" and "aes67" may leave DeviceName empty; "alsa" and "asio" need a name to
        // open.
        if (Backend != "sim" && Backend != "aes67" && string.IsNullOrWhiteSpace(DeviceName))
            return "deviceName is required";

        if (SampleRate is not (44100 or 48000 or 96000)) return "sampleRate must be 44100, 48000 or 96000";
        // This is the general width bound; aes67 outputs narrow it to 1..8 below, and aes67 inputs
        // must also equal the SDP's width.
        if (Channels is < 1 or > 64) return "channels must be 1..64";
        if (BaseOffset is < 0 or > 255) return "baseOffset must be 0..255";

        if (Backend == "aes67")
        {
            // Aes67Address is only normalised inside the aes67 branch; other backends never read
            // it.
            Aes67Address ??= "";
            if (Direction == "output")
            {
                // A SENDER: the address and the stream shape are validated here,
                // at apply time, so a bad one never reaches the sender itself.
                if (!IPAddress.TryParse(Aes67Address, out var group)
                    || group.AddressFamily != AddressFamily.InterNetwork)
                    return "aes67Address must be an IPv4 address";
                var firstOctet = group.GetAddressBytes()[0];
                if (firstOctet is < 224 or > 239)
                    return "aes67Address must be multicast (224.0.0.0/4)";
                // RTP takes the even port of a pair, so 5004 passes and 5005 fails.
                if (Aes67Port is < 1024 or > 65534 || Aes67Port % 2 != 0)
                    return "aes67Port must be an even port 1024..65534";
                if (Channels is < 1 or > 8)
                    return "aes67 outputs carry 1..8 channels";
                if (Aes67Interface.Contains('"')) return "aes67Interface must not contain double quotes";
                if (Aes67Profile is not ("aes67" or "livewire-live" or "livewire-standard"))
                    return "aes67Profile must be aes67|livewire-live|livewire-standard";
                // Outputs return here, so an output's Aes67Sdp and Aes67LinkOffsetMs are never
                // checked.
                return null;
            }

            // A RECEIVER: its whole configuration is the SDP text. Parse it here
            // so a bad one is visible at apply time, and require the instance's
            // declared sample rate and width to equal the stream's.
            var sdp = Aes67SdpSession.TryParse(Aes67Sdp, out var sdpError);
            // The parser's reason is returned with the field name in front, so the message names
            // the field.
            if (sdp is null) return $"aes67Sdp: {sdpError}";
            // The declared rate and width must equal the stream's exactly. Nothing converts
            // between them, so a mismatch is refused here.
            if (sdp.SampleRate != SampleRate)
                return $"sampleRate {SampleRate} does not match the SDP's {sdp.Encoding}/{sdp.SampleRate}";
            if (sdp.Channels != Channels)
                return $"channels {Channels} does not match the SDP's {sdp.Channels}-channel stream";

            if (Aes67LinkOffsetMs is < 3 or > 200)
                return "aes67LinkOffsetMs must be 3..200";
            if (Aes67Interface.Contains('"')) return "aes67Interface must not contain double quotes";
        }

        return null;
    }

    /// <summary>
    /// Same physical card — the unit the one shared native stream per card is
    /// keyed by. The simulator has no card behind it and all AES67 instances
    /// count as one; ASIO compares the whole device name, ALSA the card half of it.
    /// </summary>
    public static bool SameCard(AudioIoDoc a, AudioIoDoc b)
    {
        // Backend names compare ignoring case here, although Validate accepts only the lowercase
        // spellings.
        if (!a.Backend.Equals(b.Backend, StringComparison.OrdinalIgnoreCase)) return false;

        // Every "sim" document counts as one card whatever its DeviceName, and so does every
        // "aes67" document.
        if (a.Backend.Equals("sim", StringComparison.OrdinalIgnoreCase)) return true;
        if (a.Backend.Equals("aes67", StringComparison.OrdinalIgnoreCase)) return true;
        return a.Backend.Equals("asio", StringComparison.OrdinalIgnoreCase)
            ? a.DeviceName.Equals(b.DeviceName, StringComparison.OrdinalIgnoreCase)
            : AlsaCard(a.DeviceName).Equals(AlsaCard(b.DeviceName), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The card half of an identifier: "hw:0,1" and "hw:0,2" are one card,
    /// PCM subdevices of it; "hw:Set" and "hw:0" are not.
    /// </summary>
    internal static string AlsaCard(string pcm)
    {
        // Only the first comma splits. "hw:0,1" and "hw:0" both give "hw:0". The comparison is
        // purely textual, so a card named by index and by name counts as two cards.
        var comma = pcm.IndexOf(',');
        return comma >= 0 ? pcm[..comma] : pcm;
    }
}
