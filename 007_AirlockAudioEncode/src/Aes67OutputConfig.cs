namespace Airlock.AudioEncode;

/// <summary>One AES67 destination: Control runs an Airlock.Aes67 TX child on the encoder's ring for it.</summary>
public class Aes67OutputConfig
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Address { get; set; } = "";
    public int Port { get; set; } = 5004;
    public string MulticastInterface { get; set; } = "";
    public int Ttl { get; set; } = 32;
    public int PayloadType { get; set; } = 96;

    /// <summary>Stream profile token (aes67 | livewire-live | livewire-standard).</summary>
    public string Profile { get; set; } = "aes67";

    /// <summary>"L24" or "L16".</summary>
    public string Encoding { get; set; } = "L24";

    public int Channels { get; set; } = 2;
    public bool SapAnnounce { get; set; } = true;

    public void Normalize()
    {
        Name ??= "";
        Address ??= "";
        MulticastInterface ??= "";
        if (string.IsNullOrEmpty(Profile)) Profile = "aes67";
        if (string.IsNullOrEmpty(Encoding)) Encoding = "L24";
        if (Channels <= 0) Channels = 2;
    }
}
