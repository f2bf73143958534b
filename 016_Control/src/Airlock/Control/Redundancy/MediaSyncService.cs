using System.Net.Http;
using System.Net.Http.Headers;
using LiteDB;

namespace Airlock.Control.Redundancy;

/// <summary>
/// The media behind replicated fills. The primary lists and serves each fill's files
/// (GET /api/sync/media/{kind}/{id}/{file}, kind "fills" or "audioFills"); a backup fetches the
/// files it lacks into its own fills/{id} and audioFills/{id} folders before it applies the rows.
/// </summary>
public sealed class MediaSyncService
{
    private static readonly string[] Kinds = { "fills", "audioFills" };

    private readonly Db _db;
    private readonly ILogger _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public MediaSyncService(Db db, ILogger log)
    {
        _db = db;
        _log = log.ForContext("Source", "MediaSync");
    }

    public static bool IsMediaKind(string kind) => Kinds.Contains(kind);

    /// <summary>This node's folder for a fill's files.</summary>
    public static string LocalFillPath(string id) => Path.Combine("fills", id);

    /// <summary>This node's audio fill file (the first file in its folder), or the folder while it has none.</summary>
    public static string LocalAudioFillPath(string id)
    {
        var dir = Path.Combine("audioFills", id);
        return Directory.Exists(dir) && Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault() is { } file
            ? file
            : dir;
    }

    /// <summary>The folder that holds a fill's media on this node (a fill's Path is its folder,
    /// an audio fill's Path its file); null for an unknown fill.</summary>
    private string? MediaDir(string kind, string id)
    {
        if (!IsMediaKind(kind)) return null;
        var doc = _db.Database.GetCollection(kind).FindById(id);
        if (doc is null || !doc.TryGetValue("Path", out var p) || !p.IsString || p.AsString.Length == 0) return null;
        return Directory.Exists(p.AsString) ? p.AsString : Path.GetDirectoryName(p.AsString);
    }

    /// <summary>Full path of one served file, or null when there is no such media.</summary>
    public string? Resolve(string kind, string id, string file)
    {
        if (file.Contains("..", StringComparison.Ordinal) || file.Contains('/') || file.Contains('\\')) return null;
        var dir = MediaDir(kind, id);
        if (dir is null) return null;
        var path = Path.Combine(dir, file);
        return File.Exists(path) ? path : null;
    }

    /// <summary>The files (name and size) of every fill of <paramref name="kind"/>, keyed by fill id.</summary>
    public BsonDocument Manifest(string kind)
    {
        var manifest = new BsonDocument();
        foreach (var doc in _db.Database.GetCollection(kind).FindAll())
        {
            var id = doc["_id"].AsString;
            var dir = MediaDir(kind, id);
            var files = new BsonArray();
            if (dir is not null && Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
                    files.Add(new BsonDocument { ["name"] = Path.GetFileName(f), ["size"] = new FileInfo(f).Length });
            manifest[id] = files;
        }
        return manifest;
    }

    /// <summary>Fetch every file of the manifest this node lacks (missing, or of another size) from the primary.</summary>
    public async Task FetchAsync(string baseUrl, string key, string kind, BsonDocument manifest, CancellationToken ct)
    {
        foreach (var (id, files) in manifest)
        {
            var dir = Path.Combine(kind, id);
            foreach (var f in files.AsArray)
            {
                var name = f["name"].AsString;
                var path = Path.Combine(dir, name);
                if (File.Exists(path) && new FileInfo(path).Length == f["size"].AsInt64) continue;
                Directory.CreateDirectory(dir);
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{baseUrl}/api/sync/media/{kind}/{Uri.EscapeDataString(id)}/{Uri.EscapeDataString(name)}");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!resp.IsSuccessStatusCode)
                {
                    _log.Warning("Media sync: {Kind}/{Id}/{File} not fetched ({Status})", kind, id, name, (int)resp.StatusCode);
                    continue;
                }
                // Written aside and moved into place, so a broken transfer never leaves a partial file.
                var tmp = path + ".part";
                await using (var fs = File.Create(tmp))
                    await resp.Content.CopyToAsync(fs, ct);
                File.Move(tmp, path, overwrite: true);
                _log.Information("Media sync: fetched {Kind}/{Id}/{File}", kind, id, name);
            }
        }
    }
}
