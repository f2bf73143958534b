using System.Security.Claims;
using Airlock.Control;
using Microsoft.AspNetCore.Http;

partial class Program
{
    /// <summary>Every audio channel in id order, with its delay settings and its core's status.</summary>
    private static IResult ListAudioChannels(Db db, AudioDelayService audioDelay) =>
        Results.Ok(db.Channels.Find(c => c.Kind == ChannelKind.Audio).OrderBy(c => c.Id)
            .Select(c => new { channelId = c.Id, name = c.Name, enabled = c.Enabled, config = c.Audio, status = audioDelay.Status(c.Id) }));

    private sealed partial class ServerHandlers
    {
        /// <summary>
        /// An audio fill upload (multipart, one file): stored as fillsaudio/&lt;id&gt;/&lt;file&gt;, which
        /// is the fill's path, so deleting the fill removes its folder.
        /// </summary>
        internal async Task<IResult> UploadAudioFill(HttpRequest request, ClaimsPrincipal user)
        {
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = "multipart upload expected" });
            var form = await request.ReadFormAsync();
            var file = form.Files.FirstOrDefault();
            if (file == null)
                return Results.BadRequest(new { error = "no file" });
            var id = Guid.NewGuid().ToString("n")[..8];
            var dir = Path.Combine("fillsaudio", id);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, Path.GetFileName(file.FileName));
            await using (var fs = File.Create(path))
                await file.CopyToAsync(fs);
            var doc = new AudioFillDoc { Id = id, Name = form["name"].FirstOrDefault() ?? file.FileName, Path = path };
            db.AudioFills.Insert(doc);
            audit.Write(0, "AUDIO_FILL_UPLOAD", "rest", Actor(user), $"{{\"id\":\"{id}\",\"file\":{System.Text.Json.JsonSerializer.Serialize(file.FileName)}}}", 0, 0);
            bus.Publish("audioFills");
            return Results.Ok(doc);
        }
    }
}
