using System.Text.Json;

namespace Airlock.AudioEncode;

/// <summary>
/// Writes the status file whole: to a temp file beside it, then moved over it, so a reader
/// never sees a torn document.
/// </summary>
public sealed class StatusWriter(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public void Write(EncoderStatus status)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(status, Json));
        File.Move(tmp, path, overwrite: true);
    }
}
