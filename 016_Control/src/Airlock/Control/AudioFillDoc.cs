namespace Airlock.Control;

/// <summary>An uploaded audio fill (collection "audioFills"); Path is the audio file itself.</summary>
public class AudioFillDoc
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}
