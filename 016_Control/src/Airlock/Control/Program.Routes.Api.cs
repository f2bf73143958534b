/*
 * Serves the operator API for video decoders, sound-card (audio IO) objects, AES67 network status
 * and audio-delay channels. Most write handlers follow the same order: load the stored document,
 * validate the request, save it, write an audit entry, publish a change topic on the bus, and only
 * then push the change into the running service. Rejected requests return before the save, so
 * nothing is stored. Alarm flags in status replies are passed through the alarm overlay so that
 * dismissed alarms read as false. The AES67 view builds its endpoint list by scanning status files
 * that child engines write to disk.
 */
using System.Security.Claims;
using System.Text.Json;
using Airlock.Encode;
using Airlock.AudioEncode;
using Airlock.AudioDecode;
using Airlock.AudioIo;
using Airlock.Decode;
using Airlock.Engine;
using Airlock.Aes67;
using Airlock.Control.Redundancy;
using LiteDB;
using Microsoft.AspNetCore.Http.Features;

using Airlock.Control; // These members belong to the one Program that src/Program.cs starts.

/// <summary>
/// Video decoder admin, audio delay status, audio IO registry, AES67 network status
/// and audio channel config/commands.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// Registers two read-only GET routes. AudioDelayService is taken as a handler parameter, so it
    /// is resolved per request; db and alarmOverlay are the values captured from this method's
    /// arguments.
    /// </summary>
    private static void RegisterSpaReadApiRoutes(
        WebApplication app, Db db, ConfigChangeBus bus,
        ChannelManager channels, ChannelLockService locks, AuditService audit,
        AlarmOverlayService alarmOverlay, LicenseService license)
    {
        app.MapGet("/api/v1/channels/{n:int}/audio-delay", (int n, AudioDelayService audioDelay) =>
        {
            var ch = db.Channels.FindById(n);
            // A known channel gets its id and name merged into the status object. An unknown id
            // still returns 200 with the bare status for that number, not 404.
            return Results.Ok(ch != null ? WithChannel(n, ch.Name, audioDelay.Status(n)) : audioDelay.Status(n));
        });

        // Lists audio-kind channels by ascending id. showAlarm needs three things: the channel is
        // enabled, the raw status alarm is set, and the overlay has not hidden it. When the alarm
        // has no start time, the current time is used as its start.
        app.MapGet("/api/v1/monitoring/audio-delay", (AudioDelayService audioDelay) => Results.Ok(
            db.Channels.FindAll().Where(c => c.Kind == ChannelKind.Audio).OrderBy(c => c.Id)
              .Select(c => new { channelId = c.Id, name = c.Name, enabled = c.Enabled,
                                  config = c.Audio, status = audioDelay.Status(c.Id),
                                  showAlarm = c.Enabled && audioDelay.Status(c.Id).Alarm && alarmOverlay.IsVisible(c.Id, c.Name, AudioDelayService.Alarm, audioDelay.Status(c.Id).AlarmSinceUtc ?? DateTime.UtcNow),
                                  audioIoInId = c.Audio?.AudioIoInId, audioIoOutId = c.Audio?.AudioIoOutId,
                                  preferLowestChannelCount = c.Audio?.PreferLowestChannelCount ?? false })));
    }

    private sealed partial class Handlers
    {
        public async Task<IResult> UpdateVideoDecoder(int id, UpdateVideoDecoderRequest req, VideoDecodeService vdec, DataChannelEndpointService dataChannels, ClaimsPrincipal user)
        {
            // Every validation step below returns before db.VideoDecoders.Update. The in-memory
            // doc.Name change on a later rejection is therefore never stored.
            var doc = db.VideoDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            if (req.Config == null) return Results.BadRequest(new { error = "config is required" });
            var cfg = req.Config;
            // The watermark flag is copied from the stored config, so a client cannot change it. A
            // decoder with no stored config gets false.
            cfg.Watermarked = doc.Config?.Watermarked ?? false;          // not user-settable
            var err = cfg.Validate();
            if (err != null) return Results.BadRequest(new { error = err });
            if (req.Name != null)
            {
                var newName = req.Name.Trim();
                // The name is trimmed before the length check, so a whitespace-only name is
                // rejected. A null name leaves the stored name unchanged.
                if (newName is not { Length: >= 1 and <= 64 }) return Results.BadRequest(new { error = "name must be 1..64 characters" });
                doc.Name = newName;
            }
            var dataOutputs = req.DataOutputs;
            // A null list keeps the existing data outputs. Any non-null list, including an empty
            // one, is validated and then replaces them.
            if (dataOutputs != null)
            {
                var dataOutputError = DataChannelValidation.ValidateOutputs(dataOutputs);
                if (dataOutputError != null) return Results.BadRequest(new { error = dataOutputError });
                doc.DataOutputs = dataOutputs;
            }
            doc.Config = cfg;
            db.VideoDecoders.Update(doc);
            // The audit detail is hand-built JSON. The name and NDI name go through
            // JsonSerializer.Serialize so they are quoted and escaped. The SRT mode, host and port
            // are joined with colons inside one quoted string.
            audit.Write(0, "VDECODE_CONFIG", "rest", ActorName(user),
                $"{{\"id\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)},\"srt\":\"{cfg.SrtMode}:{cfg.SrtHost}:{cfg.SrtPort}\",\"ndi\":{JsonSerializer.Serialize(cfg.NdiName)}}}");
            bus.Publish("videoDecoders");
            // Only an enabled decoder is reconfigured live. A disabled one just has its stored
            // config changed.
            if (doc.Enabled) await vdec.ReconfigureAsync(id);
            // Reconcile runs after the save because the data outputs may have changed.
            dataChannels.Reconcile();
            return Results.Ok(VideoDecoderRowFor(doc, vdec));
        }

        public async Task<IResult> DeleteVideoDecoder(int id, VideoDecodeService vdec, ClaimsPrincipal user)
        {
            var doc = db.VideoDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            // The live decoder is stopped before its record is deleted.
            await vdec.DisableAsync(id);
            db.VideoDecoders.Delete(id);
            audit.Write(0, "VDECODE_DELETED", "rest", ActorName(user), $"{{\"id\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)}}}");
            bus.Publish("videoDecoders");
            // Here the endpoint service is fetched from the application container, not injected as
            // a handler parameter. Reconcile runs after the delete so the decoder's data endpoints
            // can be dropped.
            app.Services.GetRequiredService<DataChannelEndpointService>().Reconcile();
            return Results.Ok();
        }

        public async Task<IResult> EnableVideoDecoder(int id, EnabledRequest req, VideoDecodeService vdec, ClaimsPrincipal user)
        {
            var doc = db.VideoDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            // Config is checked only when enabling, so a decoder with invalid config can still be
            // disabled. A null config is validated as a default DecodeConfig.
            if (req.Enabled)
            {
                var verr = (doc.Config ?? new DecodeConfig()).Validate();
                if (verr != null) return Results.BadRequest(new { error = $"cannot enable: {verr}" });
            }
            doc.Enabled = req.Enabled; db.VideoDecoders.Update(doc);
            audit.Write(0, req.Enabled ? "VDECODE_ENABLE" : "VDECODE_DISABLE", "rest", ActorName(user),
                $"{{\"id\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)}}}");
            bus.Publish("videoDecoders");
            // Enable is called synchronously, while disable is awaited. The record and bus are
            // already updated before either call.
            if (req.Enabled) vdec.Enable(id); else await vdec.DisableAsync(id);
            app.Services.GetRequiredService<DataChannelEndpointService>().Reconcile();
            return Results.Ok(VideoDecoderRowFor(doc, vdec));
        }

        public async Task<IResult> LicenseVideoDecoder(int id, EncodeLicenseRequest req, VideoDecodeService vdec, ClaimsPrincipal user)
        {
            var doc = db.VideoDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            // Seats are checked only when an unassigned decoder becomes assigned. Unassigning, or
            // assigning one that already holds a seat, skips the check. Example: used 4, cap 4
            // gives 409; used 3, cap 4 proceeds.
            if (req.Assigned && !doc.LicenseAssigned)
            {
                var (used, cap) = vdec.SeatUsage();
                if (used >= cap) return Results.Conflict(new { error = $"all {cap} VDECODE seat(s) are assigned" });
            }
            doc.LicenseAssigned = req.Assigned; db.VideoDecoders.Update(doc);
            audit.Write(0, req.Assigned ? "VDECODE_LICENSE_ASSIGN" : "VDECODE_LICENSE_UNASSIGN", "rest", ActorName(user),
                $"{{\"id\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)}}}");
            bus.Publish("videoDecoders");
            if (doc.Enabled) await vdec.ReconfigureAsync(id);
            return Results.Ok(VideoDecoderRowFor(doc, vdec));
        }

        // --- per-decoder status ---
        public IResult GetVideoDecoderStatus(int id, VideoDecodeService vdec)
        {
            // The record is looked up only for its existence and name. The overlay is keyed by
            // channel 0 plus the decoder name.
            if (db.VideoDecoders.FindById(id) is not { } doc) return Results.NotFound();
            var raw = vdec.Status(id);
            // Alarms are only shown while they have not been dismissed.
            return Results.Ok(raw with
            {
                DownAlarm = raw.DownAlarm && alarmOverlay.IsVisible(0, doc.Name, "ALARM_VDECODE_DOWN", raw.DownSinceUtc ?? DateTime.UtcNow),
                StreamAlarm = raw.StreamAlarm && alarmOverlay.IsVisible(0, doc.Name, "ALARM_VDECODE_STREAM", raw.StreamSinceUtc ?? DateTime.UtcNow),
            });
        }


        // --- Audio IO (sound card) registry ---
        public IResult ListAudioIo(AudioIoRegistry registry)
        {
            // Objects are sorted by name, and live status is looked up by ObjectId. An object with
            // no status entry is returned with status null.
            var docs = db.AudioIo.FindAll().OrderBy(d => d.Name).ToList();
            var status = registry.Status(docs).ToDictionary(s => s.ObjectId);
            return Results.Ok(docs.Select(d => new
            {
                id = d.Id, name = d.Name, direction = d.Direction, backend = d.Backend,
                deviceName = d.DeviceName, sampleRate = d.SampleRate, channels = d.Channels, baseOffset = d.BaseOffset,
                aes67Sdp = d.Aes67Sdp, aes67Interface = d.Aes67Interface, aes67LinkOffsetMs = d.Aes67LinkOffsetMs,
                status = status.TryGetValue(d.Id, out var s) ? new
                {
                    open = s.Open, receiving = s.Receiving, error = s.Error,
                    claims = s.Claims.Select(c => new { owner = c.Owner, channelOffset = c.ChannelOffset, channels = c.Channels }),
                } : null,
            }));
        }

        // Live meter snapshot for one audio IO object. An input object's level is taken from whichever
        // live pipeline claims it: an audio channel's delay input, a video channel's audio IO monitor,
        // or an audio encoder. If nothing claims it, no meter is available.
        public IResult MonitorAudioIo(string id, AudioDelayService audioDelay, AudioEncodeService aenc)
        {
            var doc = db.AudioIo.FindById(id);
            // An unknown id gives 404. A known output object falls through to available false.
            if (doc == null) return Results.NotFound();
            if (doc.Direction == "input")
            {
                // Only audio channels using the "io" backend (case-insensitive) whose input
                // reference is this object are considered. The first channel with a live "in"
                // meter wins.
                foreach (var ch in db.Channels.FindAll().Where(c => c.Kind == ChannelKind.Audio && string.Equals(c.Audio?.DeviceBackend, "io", StringComparison.OrdinalIgnoreCase) && c.Audio?.AudioIoInId == id))
                {
                    var dm = audioDelay.MeterFor(ch.Id, "in");
                    if (dm != null) return Results.Ok(new { available = true, source = "delay", name = (string?)null, ownerId = ch.Id, input = "in", snapshot = dm.Snapshot() });
                }
                foreach (var ch in db.Channels.FindAll().Where(c => c.Kind == ChannelKind.Video))
                {
                    // A video channel that the channel manager does not return, or whose monitor
                    // for this object is null, is skipped.
                    var channel = channels.Get(ch.Id);
                    var monitor = channel?.AudioIoMonitor(id);
                    if (monitor != null) return Results.Ok(monitor);
                }
                // Encoders are tried last, so a delay channel or video monitor claiming the same
                // input takes precedence.
                foreach (var ae in db.AudioEncoders.FindAll().Where(e => e.Config.AudioIoId == id))
                {
                    var am = aenc.MeterFor(ae.Id);
                    if (am != null) return Results.Ok(new { available = true, source = "encoder", name = (string?)ae.Name, ownerId = ae.Id, input = (string?)null, snapshot = am.Snapshot() });
                }
            }
            return Results.Ok(new { available = false });
        }

        // --- AES67 network (PTP + stream seat usage + live sync probe) ---
        public IResult GetAes67Sync(LicenseService license)
        {
            var settings = db.GetSettings();
            var sync = Aes67SyncProbe.Probe();
            var seats = license.Aes67Seats();
            // Per-stream endpoint info, read from each engine's status file.
            var endpoints = new List<object>();
            // An exception anywhere in this block stops the scan. Rows already added stay in the
            // list, and the probe and seat data are still returned.
            try
            {
                // Status files are read case-insensitively, so property casing written by the
                // engines does not have to match.
                var statusOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Each status file a child writes adds one endpoint row.
                void ReadEndpoints(string path, string docId, Func<string> nameOf, string role, bool seated)
                    => AddAes67Endpoint(path, docId, nameOf, role, seated, endpoints, statusOptions);
                // A missing "audio" directory yields no files rather than an exception. The slice
                // strips the prefix and suffix, e.g. "aes67-abc.status.json" gives docId "abc".
                foreach (var file in Directory.Exists("audio") ? Directory.GetFiles("audio", "aes67-*.status.json") : Array.Empty<string>())
                {
                    var name = Path.GetFileName(file); var docId = name["aes67-".Length..^".status.json".Length];
                    // The display name is passed as a delegate and falls back to the raw id when
                    // no IO object matches.
                    ReadEndpoints(file, docId, () => db.AudioIo.FindById(docId)?.Name ?? docId,
                        "rx", seats.RxSeated(docId));
                }
                // Channel → AES67 transmit streams: the seat key is the negated channel id.
                foreach (var file in Directory.Exists("audio")
                    ? Directory.GetFiles("audio", "ch*-aes67.status.json") : Array.Empty<string>())
                {
                    var name = Path.GetFileName(file);
                    var stem = name[..^".status.json".Length];                              // ch<id>-aes67
                    // Example: "ch7-aes67.status.json" gives stem "ch7-aes67", parsed id 7 and
                    // seat key -7 at offset 0. If parsing fails, seated is false and chId stays 0.
                    var seated = int.TryParse(stem["ch".Length..^"-aes67".Length], out var chId) && seats.TxSeated(-chId, 0);
                    ReadEndpoints(file, stem, () => db.Channels.FindById(chId) is { } chDoc ? $"{chDoc.Name} → AES67 out" : stem,
                        "tx", seated);
                }
                // Decoder → AES67 transmit streams: the seat key is 1000000 + decoder id.
                foreach (var file in Directory.Exists(AudioDecodeService.BaseDir)
                    ? Directory.GetFiles(AudioDecodeService.BaseDir, "dec*-aes67.status.json") : Array.Empty<string>())
                {
                    var name = Path.GetFileName(file);
                    var stem = name[..^".status.json".Length];                              // dec<id>-aes67
                    // Example: "dec3-aes67" parses to 3, giving seat key 1000003 at offset 0.
                    var seated = int.TryParse(stem["dec".Length..^"-aes67".Length], out var decId) && seats.TxSeated(1000000 + decId, 0);
                    ReadEndpoints(file, stem, () => db.AudioDecoders.FindById(decId) is { } decDoc ? $"{decDoc.Name} → AES67 out" : stem,
                        "tx", seated);
                }
                // Encoder AES67-out egress streams: seated by encoder id and egress offset.
                foreach (var file in Directory.Exists(AudioEncodeService.BaseDir)
                    ? Directory.GetFiles(AudioEncodeService.BaseDir, "enc*-aes67-*.status.json") : Array.Empty<string>())
                {
                    var name = Path.GetFileName(file);
                    var stem = name[..^".status.json".Length];                              // enc<id>-aes67-<eo>
                    // Example: "enc5-aes67-2" splits into "enc5", "aes67" and "2". The encoder id
                    // is 5 and the egress offset 2 is taken from the last part. Both must parse
                    // for the stream to count as seated.
                    var stemParts = stem.Split('-');
                    var seated = int.TryParse(stemParts[0]["enc".Length..], out var txEncId)
                                 && int.TryParse(stemParts[^1], out var egressOffset)
                                 && seats.TxSeated(txEncId, egressOffset);
                    ReadEndpoints(file, stem,
                        () => db.AudioEncoders.FindById(txEncId) is { } encDoc ? $"{encDoc.Name} → AES67 send {stemParts[^1]}" : stem,
                        "tx", seated);
                }
            }
            catch { /* no endpoint info — the panel still shows the probe */ }
            // total is -1 for an unlimited licence. With no PTP settings, the reply shows
            // disabled, domain 0 and an empty interface.
            return Results.Ok(new
            {
                ptp = new { enabled = settings.Aes67Ptp?.Enabled ?? false, domain = settings.Aes67Ptp?.Domain ?? 0, @interface = settings.Aes67Ptp?.Interface ?? "" },
                streams = new { used = seats.Used, total = seats.Unlimited ? -1 : seats.Total },
                sync = new { ptp4lRunning = sync.Ptp4lRunning, ptpDevices = sync.PtpDevices,
                             nics = sync.Nics.Select(n => new { name = n.Name, hwTimestamping = n.HardwareTimestamps, phcIndex = n.PhcIndex }) },
                endpoints,
            });
        }

        public IResult CreateAudioIo(AudioIoDoc req, ClaimsPrincipal user)
        {
            // A blank id is replaced by the first 12 characters of a new GUID in "n" format (32
            // hex digits, no hyphens).
            req.Id = string.IsNullOrWhiteSpace(req.Id) ? Guid.NewGuid().ToString("n")[..12] : req.Id;
            var err = req.Validate();
            if (err != null) return Results.BadRequest(new { error = err });
            // Names must be unique among all audio IO objects, compared case-insensitively. This
            // check runs after the document's own validation.
            if (db.AudioIo.FindAll().Any(d => d.Name.Equals(req.Name, StringComparison.OrdinalIgnoreCase)))
                return Results.BadRequest(new { error = "an audio IO object with that name already exists" });
            db.AudioIo.Insert(req);
            audit.Write(0, "AUDIO_IO_CREATE", "rest", ActorName(user), $"{{\"id\":{JsonSerializer.Serialize(req.Id)},\"name\":{JsonSerializer.Serialize(req.Name)},\"direction\":\"{req.Direction}\"}}");
            bus.Publish("audioIo");
            return Results.Ok(req);
        }

        public IResult UpdateAudioIo(string id, AudioIoDoc req, ClaimsPrincipal user, AudioIoRegistry registry)
        {
            var existing = db.AudioIo.FindById(id);
            if (existing == null) return Results.NotFound();
            // The route id overwrites any id in the body, so an update cannot move a record to
            // another key.
            req.Id = id;
            var err = req.Validate();
            if (err != null) return Results.BadRequest(new { error = err });
            if (db.AudioIo.FindAll().Any(d => d.Id != id && d.Name.Equals(req.Name, StringComparison.OrdinalIgnoreCase)))
                return Results.BadRequest(new { error = "an audio IO object with that name already exists" });
            db.AudioIo.Update(req);
            // Updating is allowed while the object is claimed; the audit entry just records
            // whether it was. Success returns 202 with no body.
            audit.Write(0, "AUDIO_IO_UPDATE", "rest", ActorName(user), $"{{\"id\":\"{id}\",\"name\":{JsonSerializer.Serialize(req.Name)},\"claimed\":{(registry.IsClaimed(id) ? "true" : "false")}}}");
            bus.Publish("audioIo");
            return Results.Accepted();
        }

        public IResult DeleteAudioIo(string id, ClaimsPrincipal user, AudioIoRegistry registry)
        {
            var existing = db.AudioIo.FindById(id);
            if (existing == null) return Results.NotFound();
            // Unlike update, delete is refused while any consumer holds a claim on the object.
            if (registry.IsClaimed(id)) return Results.BadRequest(new { error = "audio IO object is in use — release its consumers first" });
            db.AudioIo.Delete(id);
            audit.Write(0, "AUDIO_IO_DELETE", "rest", ActorName(user), $"{{\"id\":\"{id}\",\"name\":{JsonSerializer.Serialize(existing.Name)}}}");
            bus.Publish("audioIo");
            return Results.Accepted();
        }

        // --- Audio channels (AUDIO mode) — delay config / engine state / commands ---
        public async Task<IResult> UpdateChannelAudioConfig(int n, AudioDelaySettings req, AudioDelayService audioDelay, ClaimsPrincipal user)
        {
            // Only the channel's existence is checked here before the settings are validated.
            if (db.Channels.FindById(n) == null) return Results.NotFound();
            var err = req.Validate();
            if (err != null) return Results.BadRequest(new { error = err });
            if (string.Equals(req.DeviceBackend, "io", StringComparison.OrdinalIgnoreCase))
            {
                // Cross-validate the two references — the SPA dropdowns do too, but the API is open.
                var inO = db.AudioIo.FindById(req.AudioIoInId);
                var outO = db.AudioIo.FindById(req.AudioIoOutId);
                if (inO == null) return Results.BadRequest(new { error = "audioIoInId: input IO object not found" });
                if (outO == null) return Results.BadRequest(new { error = "audioIoOutId: output IO object not found" });
                if (inO.Direction != "input") return Results.BadRequest(new { error = "audioIoInId must reference an input IO object" });
                if (outO.Direction != "output") return Results.BadRequest(new { error = "audioIoOutId must reference an output IO object" });
                // An AES67 output may pair with any input. Any other output must be on the same
                // card as the input.
                if (!outO.Backend.Equals("aes67", StringComparison.OrdinalIgnoreCase) && !AudioIoDoc.SameCard(inO, outO))
                    return Results.BadRequest(new { error = "the input and output IO objects must be on the same sound card" });
            }
            await audioDelay.SetConfigAsync(n, req);
            // The audit entry is tied to channel n and carries an empty JSON body.
            audit.Write(n, "AUDIO_CONFIG", "rest", ActorName(user), "{}");
            bus.Publish("channels");
            return Results.Ok(audioDelay.Status(n));
        }

        public async Task<IResult> SetChannelAudioEnabled(int n, EnabledRequest req, AudioDelayService audioDelay, ClaimsPrincipal user)
        {
            var doc = db.Channels.FindById(n);
            if (doc == null) return Results.NotFound();
            if (doc.Kind != ChannelKind.Audio) return Results.BadRequest(new { error = "not an audio channel" });
            await audioDelay.SetEnabledAsync(n, req.Enabled);
            audit.Write(n, req.Enabled ? "AUDIO_ENABLE" : "AUDIO_DISABLE", "rest", ActorName(user), "{}");
            bus.Publish("channels");
            return Results.Ok(audioDelay.Status(n));
        }

        public IResult RunChannelAudioAction(int n, string action, AudioDelayService audioDelay, LicenseService license, ClaimsPrincipal user)
        {
            // The action name must parse into a command kind before anything else happens. An
            // unknown name returns 400 with the list of accepted names.
            if (!TryParseAudioCommand(action, out var kind))
                return Results.BadRequest(new { error = "unknown command", valid = "build|dump|dumpall|exit|exitcompress|exitrollout|cough|coughon|coughoff|censor|censoron|censoroff|forcecensoroff|coughposton|coughpostoff|censorposton|censorpostoff" });
            // A channel locked to a leader refuses every command with 403 and logs the refusal,
            // including the leader's channel id. This check runs before the command reaches the
            // delay engine.
            if (locks.LeaderOf(n) is { } leaderCmd)
            {
                audit.Write(n, "AUDIO_CMD_REFUSED_LOCKED", "rest", ActorName(user), $"{{\"kind\":\"{kind}\",\"leader\":{leaderCmd}}}");
                return Results.Json(new { error = "ERR_LOCKED", message = $"channel locked to channel {leaderCmd}" }, statusCode: 403);
            }
            // False from SendCommand is reported as 409 not-running. Success returns 202 because
            // the command runs asynchronously.
            if (!audioDelay.SendCommand(n, kind, "rest", ActorName(user)))
                return Results.Conflict(new { error = "ERR_NOT_RUNNING", message = "audio delay not enabled for this channel" });
            return Results.Accepted();
        }
    }

    /// <summary>An audio delay status with the channel's id and name added to its fields.</summary>
    private static object WithChannel(int channelId, string name, AudioDelayStatus status)
    {
        // Web options give camelCase names. channelId and name are then set on the resulting JSON
        // object, replacing any fields of the same name, and the node itself is returned.
        var node = JsonSerializer.SerializeToNode(status, JsonSerializerOptions.Web)!.AsObject();
        node["channelId"] = channelId;
        node["name"] = name;
        return node;
    }
}
