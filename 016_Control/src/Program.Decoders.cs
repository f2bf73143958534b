/*
 * REST handlers that manage audio encoders, audio decoders and video decoders. Most of them load a
 * LiteDB document by id and answer 404 when it is missing. The request is then checked, and the
 * document is written back. An audit record carries the caller's name, and the collection's topic
 * is published on the bus. Last, the running service is told to enable, disable or reconfigure the
 * item. Several handlers then reconcile the data-channel endpoints. The status handlers take the
 * service's alarm flags and hide any that the alarm overlay does not show.
 */
using Airlock.AudioDecode;
using Airlock.AudioIo;
using Airlock.Control;
using Airlock.Decode;
using Airlock.Engine;
using LiteDB;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

internal partial class Program
{
    /// <summary>
    /// Handlers for audio encoders, audio decoders (PCM / PCM-over-AES67) and video decoders.
    /// </summary>
    private sealed partial class Handlers
    {
        /// <summary>
        /// The encoder is disabled in the service only when its stored flag is set, and this
        /// happens before the document is deleted. The name is read from the loaded document, so
        /// the audit can still use it after the delete. A successful call returns 204 with no body.
        /// </summary>
        internal async Task<IResult> DeleteAudioEncoder(int id, AudioEncodeService aenc, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.AudioEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            if (doc.Enabled)
            {
                await aenc.DisableAsync(id);
            }
            db.AudioEncoders.Delete(id);
            // The name goes through JsonSerializer.Serialize, so it is written as a quoted,
            // escaped JSON string: a name such as A"B becomes "A\"B". The id is an int and is
            // inserted bare, which keeps the hand-built payload valid JSON.
            audit.Write(0, "AENCODE_DELETED", "rest", ActorName(user), $"{{\"id\":{id},\"name\":{System.Text.Json.JsonSerializer.Serialize(doc.Name)}}}");
            bus.Publish("audioEncoders");
            // The data-channel service is resolved from app.Services here rather than taken as a
            // parameter. It reconciles only after the delete, so it no longer sees the removed
            // encoder's record.
            app.Services.GetRequiredService<DataChannelEndpointService>().Reconcile();
            return Results.NoContent();
        }
        /// <summary>
        /// The xHE-AAC licence check runs only when enabling, so a disabled request always passes
        /// it. A null Config counts as not using xHE-AAC.
        /// </summary>
        internal async Task<IResult> SetAudioEncoderEnabled(int id, EnabledRequest req, AudioEncodeService aenc, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.AudioEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            // An xHE-AAC rendition needs the `XHEAAC` feature on the instance's licence.
            if (req.Enabled && (doc.Config?.UsesXheAac() ?? false) && !license.HasFeature("XHEAAC"))
                return Results.BadRequest(new { error = "xHE-AAC is not licensed on this instance — remove the xHE-AAC rendition or install a licence with the XHEAAC feature" });
            // The new flag is stored before the service is told. Enable is synchronous, while
            // disabling is awaited.
            doc.Enabled = req.Enabled;
            db.AudioEncoders.Update(doc);
            if (req.Enabled) aenc.Enable(id);
            else await aenc.DisableAsync(id);
            audit.Write(0, req.Enabled ? "AENCODE_ENABLE" : "AENCODE_DISABLE", "rest", ActorName(user), $"{{\"id\":{id}}}");
            bus.Publish("audioEncoders");
            app.Services.GetRequiredService<DataChannelEndpointService>().Reconcile();
            return Results.Ok(AudioEncoderRowFor(doc, aenc));
        }
        /// <summary>
        /// The seat check runs only on a false to true change of the flag, so setting true again or
        /// unassigning never hits the limit. For example, au=4 and ac2=4 gives 409 with "(4/4
        /// used)".
        /// </summary>
        internal async Task<IResult> SetAudioEncoderLicense(int id, EncodeLicenseRequest req, AudioEncodeService aenc, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.AudioEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            // Flipping false → true needs a free encoder seat.
            if (req.Assigned && !doc.LicenseAssigned)
            {
                var (au, ac2) = aenc.SeatUsage();
                if (au >= ac2) return Results.Conflict(new
                {
                    error = $"no free audio encoder seats ({au}/{ac2} used) — activate more AENCODE seats or release one"
                });
            }
            doc.LicenseAssigned = req.Assigned;
            db.AudioEncoders.Update(doc);
            audit.Write(0, "AENCODE_LICENSE", "rest", ActorName(user),
                $"{{\"id\":{id},\"assigned\":{req.Assigned.ToString().ToLowerInvariant()}}}");
            bus.Publish("audioEncoders");
            // Only an enabled encoder is reconfigured. A disabled one picks up the seat change
            // whenever it is next enabled.
            if (doc.Enabled) await aenc.ReconfigureAsync(id);   // seat changed while running — re-evaluate
            // The response carries both the stored flag and the service's own Seated answer for
            // this id.
            return Results.Ok(new { licenseAssigned = doc.LicenseAssigned, seated = aenc.Seated(id) });
        }
        /// <summary>
        /// The service status record is copied with `with`. Each alarm stays true only if the
        /// service raised it and alarmOverlay.IsVisible accepts it for this encoder name, alarm
        /// code and start time. When no start time is known, the current UTC time is passed
        /// instead.
        /// </summary>
        internal IResult GetAudioEncoderStatus(int id, AudioEncodeService aenc)
        {
            var doc = db.AudioEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            var s = aenc.Status(id);
            return Results.Ok(s with
            {
                DownAlarm = s.DownAlarm && alarmOverlay.IsVisible(0, doc.Name, "ALARM_AENCODE_DOWN", s.DownSinceUtc ?? DateTime.UtcNow),
                RtmpAlarm = s.RtmpAlarm && alarmOverlay.IsVisible(0, doc.Name, "ALARM_AENCODE_RTMP", s.RtmpSinceUtc ?? DateTime.UtcNow),
                SilenceAlarm = s.SilenceAlarm && alarmOverlay.IsVisible(0, doc.Name, "ALARM_AENCODE_SILENCE", s.SilenceSinceUtc ?? DateTime.UtcNow),
                HlsAlarm = s.HlsAlarm && alarmOverlay.IsVisible(0, doc.Name, "ALARM_AENCODE_HLS", s.HlsSinceUtc ?? DateTime.UtcNow),
                IcecastAlarm = s.IcecastAlarm && alarmOverlay.IsVisible(0, doc.Name, "ALARM_AENCODE_ICECAST", s.IcecastSinceUtc ?? DateTime.UtcNow),
            });
        }
        /// <summary>
        /// This handler only checks that the encoder exists. The service validates the settings,
        /// takes the audit source and actor, and reports whether they took effect live or were only
        /// stored.
        /// </summary>
        internal IResult SetAudioEncoderProcessing(int id, AudioProcessingSettings req, AudioEncodeService aenc, System.Security.Claims.ClaimsPrincipal user)
        {
            if (db.AudioEncoders.FindById(id) == null) return Results.NotFound();
            var (ok, err, live) = aenc.SetAudioProcessing(id, req, "rest", ActorName(user));
            if (!ok) return Results.BadRequest(new { error = err });
            bus.Publish("audioEncoders");
            return Results.Ok(new { applied = live ? "live" : "persisted" });
        }
        /// <summary>
        /// The action is trimmed and lower-cased, so " OUT " is accepted as "out". Only "out" takes
        /// a duration; "in" always uses 0.
        /// </summary>
        internal IResult CueAudioEncoder(int id, AudioEncoderCueRequest req, AudioEncodeService aenc, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.AudioEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            var action = (req.Action ?? "").Trim().ToLowerInvariant();
            if (action != "out" && action != "in")
                return Results.BadRequest(new { error = "action must be \"out\" or \"in\"" });
            var dur = action == "out" ? (req.DurationSec ?? 0) : 0;
            // The range is 0..3600 seconds, and 0 means open-ended. A null duration on "out"
            // becomes 0.
            if (dur < 0 || dur > 3600) return Results.BadRequest(new { error = "durationSec must be 0..3600 (0 = open-ended)" });
            // The disabled check comes after input validation, so a malformed cue on a disabled
            // encoder gets 400, not 409.
            if (!doc.Enabled) return Results.Conflict(new { error = "encoder is disabled" });
            var (ok, err) = aenc.SendCue(id, action, dur, "rest", ActorName(user));
            // A refusal from the service is reported as 409 with the service's message.
            if (!ok) return Results.Conflict(new { error = err });
            return Results.Ok(new { action, durationSec = dur });
        }
        /// <summary>
        /// Seat usage and cap are returned with every decoder row, sorted by id.
        /// </summary>
        internal IResult ListAudioDecoders(AudioDecodeService adec)
        {
            var (au, ac) = adec.SeatUsage();
            return Results.Ok(new
            {
                activations = au,
                cap = ac,
                decoders = db.AudioDecoders.FindAll().OrderBy(d => d.Id).Select(d => AudioDecoderRowFor(d, adec)).ToList(),
            });
        }
        /// <summary>
        /// The name is trimmed before its length is checked, so a name of only spaces is rejected.
        /// The new decoder starts with a default AudioDecoderConfig.
        /// </summary>
        internal IResult CreateAudioDecoder(CreateAudioDecoderRequest req, AudioDecodeService adec, System.Security.Claims.ClaimsPrincipal user)
        {
            var name = (req.Name ?? "").Trim();
            if (name.Length is < 1 or > 64) return Results.BadRequest(new { error = "name must be 1..64 characters" });
            var doc = new AudioDecoderDoc { Name = name, Config = new AudioDecoderConfig() };
            db.AudioDecoders.Insert(doc);
            // The audit reads doc.Id after Insert, because LiteDB assigns the id during Insert.
            audit.Write(0, "ADECODE_CREATED", "rest", ActorName(user), $"{{\"id\":{doc.Id},\"name\":{System.Text.Json.JsonSerializer.Serialize(name)}}}");
            bus.Publish("audioDecoders");
            return Results.Ok(AudioDecoderRowFor(doc, adec));
        }
        /// <summary>
        /// A null stored config is replaced by a default, and either one is normalized for the
        /// response only. Nothing is written back here.
        /// </summary>
        internal IResult GetAudioDecoder(int id, AudioDecodeService adec)
        {
            var doc = db.AudioDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            var cfg = doc.Config ?? new AudioDecoderConfig();
            cfg.Normalize();
            return Results.Ok(new { id = doc.Id, name = doc.Name, enabled = doc.Enabled, licenseAssigned = doc.LicenseAssigned, config = cfg,
                dataGpo = doc.DataGpo, dataOutputs = doc.DataOutputs });
        }
        internal IResult GetAudioDecoderDataOutputs(int id, DataChannelEndpointService dataChannels)
        {
            var doc = db.AudioDecoders.FindById(id);
            return doc == null ? Results.NotFound() : Results.Ok(dataChannels.DecoderOutputStatuses(doc));
        }
        /// <summary>
        /// The request config replaces the stored one as a whole. Name and config are changed on
        /// the in-memory document before later checks run. If a later check fails with 400, those
        /// changes are dropped, because Update is never reached.
        /// </summary>
        internal async Task<IResult> UpdateAudioDecoder(int id, UpdateAudioDecoderRequest req, AudioDecodeService adec, DataChannelEndpointService dataChannels, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.AudioDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            if (req.Config == null) return Results.BadRequest(new { error = "config is required" });
            var cfg = req.Config;
            // A config without audio processing keeps the stored value.
            cfg.AudioProcessing ??= doc.Config?.AudioProcessing;
            // The watermark flag is read-only: the stored value is always kept.
            cfg.Watermarked = doc.Config?.Watermarked ?? false;
            var err = cfg.Validate();
            if (err != null) return Results.BadRequest(new { error = err });
            // Validate() has no DB access, so the referenced IO object is checked here.
            if (string.Equals(cfg.DeviceBackend, "io", StringComparison.OrdinalIgnoreCase))
            {
                // The backend name is compared case-insensitively. Direction must be exactly
                // "output".
                var io = db.AudioIo.FindById(cfg.AudioIoOutId ?? "");
                if (io is null) return Results.BadRequest(new { error = "audioIoOutId: output IO object not found" });
                if (io.Direction != "output")
                    return Results.BadRequest(new { error = "audioIoOutId must reference an output IO object" });
            }
            // A null name keeps the current one. A given name is trimmed and held to 1..64
            // characters, as on create.
            string? name = req.Name;
            if (name != null)
            {
                name = name.Trim();
                if (name.Length is < 1 or > 64) return Results.BadRequest(new { error = "name must be 1..64 characters" });
                doc.Name = name;
            }
            doc.Config = cfg;
            if (req.DataGpo != null)
            {
                // Each GPO mapping is checked in turn, and the first bad field ends the request.
                // PulseMs is range-checked even in "level" mode.
                foreach (var m in req.DataGpo)
                {
                    if (m.Slot is < 0 or > 255) return Results.BadRequest(new { error = "dataGpo slot must be 0..255" });
                    if (m.SrcPin is < 0 or > 4) return Results.BadRequest(new { error = "dataGpo srcPin must be 0..4" });
                    if (m.PinIndex is < 0 or > 4) return Results.BadRequest(new { error = "dataGpo pinIndex must be 0..4" });
                    if (m.Mode is not ("level" or "pulse")) return Results.BadRequest(new { error = "dataGpo mode must be level | pulse" });
                    if (m.PulseMs is < 10 or > 10000) return Results.BadRequest(new { error = "dataGpo pulseMs must be 10..10000" });
                    if (string.IsNullOrWhiteSpace(m.DeviceId)) return Results.BadRequest(new { error = "dataGpo deviceId required" });
                    // A mapping without an id gets the first 8 hex characters of a new GUID. The
                    // "n" format has no hyphens, so this is 8 of its 32 digits. The request item
                    // itself is changed, and that item is what gets stored.
                    if (string.IsNullOrEmpty(m.Id)) m.Id = Guid.NewGuid().ToString("n")[..8];
                }
                // A non-null list replaces the stored mappings entirely, so an empty list clears
                // them. A null list leaves them untouched.
                doc.DataGpo = req.DataGpo;
            }
            if (req.DataOutputs != null)
            {
                // Outputs follow the same rules as GPO: they are checked first, then replace the
                // stored list whole, and null keeps the current one.
                var outputError = DataChannelValidation.ValidateOutputs(req.DataOutputs);
                if (outputError != null) return Results.BadRequest(new { error = outputError });
                doc.DataOutputs = req.DataOutputs;
            }
            db.AudioDecoders.Update(doc);
            // The audit records the name, codec and listen port of the new config.
            audit.Write(0, "ADECODE_CONFIG", "rest", ActorName(user),
                $"{{\"id\":{id},\"name\":{System.Text.Json.JsonSerializer.Serialize(doc.Name)},\"codec\":\"{cfg.Codec}\",\"listenPort\":{cfg.ListenPort}}}");
            bus.Publish("audioDecoders");
            // Only an enabled decoder is reconfigured. Data channels are reconciled in every case,
            // since GPO mappings and outputs may have changed.
            if (doc.Enabled) await adec.ReconfigureAsync(id);
            dataChannels.Reconcile();
            return Results.Ok(AudioDecoderRowFor(doc, adec));
        }
        /// <summary>
        /// Unlike encoder delete, the service is disabled whatever the stored flag says. The reply
        /// is 200 rather than 204.
        /// </summary>
        internal async Task<IResult> DeleteAudioDecoder(int id, AudioDecodeService adec, DataChannelEndpointService dataChannels, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.AudioDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            await adec.DisableAsync(id);
            db.AudioDecoders.Delete(id);
            audit.Write(0, "ADECODE_DELETED", "rest", ActorName(user), $"{{\"id\":{id},\"name\":{System.Text.Json.JsonSerializer.Serialize(doc.Name)}}}");
            bus.Publish("audioDecoders");
            dataChannels.Reconcile();
            return Results.Ok();
        }
        /// <summary>
        /// Enabling validates the stored config, using the default when none is stored. Disabling
        /// skips validation, so a decoder with a broken config can still be turned off.
        /// </summary>
        internal async Task<IResult> SetAudioDecoderEnabled(int id, EnabledRequest req, AudioDecodeService adec, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.AudioDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            // An invalid config is refused before enabling.
            if (req.Enabled)
            {
                var err = (doc.Config ?? new AudioDecoderConfig()).Validate();
                if (err != null) return Results.BadRequest(new { error = "cannot enable: " + err });
            }
            doc.Enabled = req.Enabled;
            db.AudioDecoders.Update(doc);
            audit.Write(0, req.Enabled ? "ADECODE_ENABLE" : "ADECODE_DISABLE", "rest", ActorName(user),
                $"{{\"id\":{id},\"name\":{System.Text.Json.JsonSerializer.Serialize(doc.Name)}}}");
            bus.Publish("audioDecoders");
            // Here the audit and bus publish come before the service call, the reverse of the
            // encoder enable handler.
            if (req.Enabled) adec.Enable(id);
            else await adec.DisableAsync(id);
            app.Services.GetRequiredService<DataChannelEndpointService>().Reconcile();
            return Results.Ok(AudioDecoderRowFor(doc, adec));
        }
        /// <summary>
        /// The same transition rule as for encoder seats applies. For example, au=2 and ac=2 gives
        /// 409 "all 2 ADECODE seat(s) are assigned".
        /// </summary>
        internal async Task<IResult> SetAudioDecoderLicense(int id, EncodeLicenseRequest req, AudioDecodeService adec, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.AudioDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            if (req.Assigned && !doc.LicenseAssigned)
            {
                var (au, ac) = adec.SeatUsage();
                if (au >= ac) return Results.Conflict(new { error = $"all {ac} ADECODE seat(s) are assigned" });
            }
            doc.LicenseAssigned = req.Assigned;
            db.AudioDecoders.Update(doc);
            audit.Write(0, req.Assigned ? "ADECODE_LICENSE_ASSIGN" : "ADECODE_LICENSE_UNASSIGN", "rest",
                ActorName(user), $"{{\"id\":{id},\"name\":{System.Text.Json.JsonSerializer.Serialize(doc.Name)}}}");
            bus.Publish("audioDecoders");
            if (doc.Enabled) await adec.ReconfigureAsync(id);
            return Results.Ok(AudioDecoderRowFor(doc, adec));
        }
        /// <summary>
        /// The alarms are masked in the same way as the encoder status, here for three alarm kinds.
        /// </summary>
        internal IResult GetAudioDecoderStatus(int id, AudioDecodeService adec)
        {
            var doc = db.AudioDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            var s = adec.Status(id);
            return Results.Ok(s with
            {
                DownAlarm = s.DownAlarm && alarmOverlay.IsVisible(0, doc.Name, "ALARM_ADECODE_DOWN", s.DownSinceUtc ?? DateTime.UtcNow),
                StreamAlarm = s.StreamAlarm && alarmOverlay.IsVisible(0, doc.Name, "ALARM_ADECODE_STREAM", s.StreamSinceUtc ?? DateTime.UtcNow),
                PathAlarm = s.PathAlarm && alarmOverlay.IsVisible(0, doc.Name, "ALARM_ADECODE_PATH", s.PathSinceUtc ?? DateTime.UtcNow),
            });
        }

        // The decoder's meter snapshot; null when no meter is active.
        internal IResult GetAudioDecoderMeters(int id, AudioDecodeService adec)
        {
            // Looking the document up first means an unknown id gives 404, rather than 200 with a
            // null body.
            var doc = db.AudioDecoders.FindById(id);
            return doc == null ? Results.NotFound() : Results.Ok(adec.MeterFor(id)?.Snapshot());
        }

        // Updates the decoder's audio processing settings.
        internal IResult SetAudioDecoderProcessing(int id, AudioProcessingSettings req, AudioDecodeService adec, System.Security.Claims.ClaimsPrincipal user)
        {
            // There is no database lookup here. An unknown id is recognised only when the
            // service's error text is exactly "unknown audio decoder", which maps to 404. Any
            // other error is 400. The reply holds a bool, not the encoder's "live"/"persisted"
            // string.
            var (ok, err, live) = adec.SetAudioProcessing(id, req, "rest", ActorName(user));
            if (!ok) return err == "unknown audio decoder" ? Results.NotFound() : Results.BadRequest(new { error = err });
            bus.Publish("audioDecoders");
            return Results.Ok(new { live });
        }
        /// <summary>
        /// This has the same shape as the audio decoder list: seat usage, cap and rows sorted by
        /// id.
        /// </summary>
        internal IResult ListVideoDecoders(VideoDecodeService vdec)
        {
            var (au, ac) = vdec.SeatUsage();
            return Results.Ok(new
            {
                activations = au,
                cap = ac,
                decoders = db.VideoDecoders.FindAll().OrderBy(d => d.Id).Select(d => VideoDecoderRowFor(d, vdec)).ToList(),
            });
        }
        /// <summary>
        /// The name is checked as for audio decoders, and it also becomes the default config's
        /// NdiName.
        /// </summary>
        internal IResult CreateVideoDecoder(CreateVideoDecoderRequest req, VideoDecodeService vdec, System.Security.Claims.ClaimsPrincipal user)
        {
            var name = (req.Name ?? "").Trim();
            if (name.Length is < 1 or > 64) return Results.BadRequest(new { error = "name must be 1..64 characters" });
            var doc = new VideoDecoderDoc { Name = name, Config = new DecodeConfig { NdiName = name } };
            db.VideoDecoders.Insert(doc);
            audit.Write(0, "VDECODE_CREATED", "rest", ActorName(user), $"{{\"id\":{doc.Id},\"name\":{System.Text.Json.JsonSerializer.Serialize(name)}}}");
            bus.Publish("videoDecoders");
            return Results.Ok(VideoDecoderRowFor(doc, vdec));
        }
        /// <summary>
        /// The config is normalized for the response only. Unlike audio decoders, no dataGpo field
        /// is returned.
        /// </summary>
        internal IResult GetVideoDecoder(int id, VideoDecodeService vdec)
        {
            var doc = db.VideoDecoders.FindById(id);
            if (doc == null) return Results.NotFound();
            var cfg = doc.Config ?? new DecodeConfig();
            cfg.Normalize();
            return Results.Ok(new { id = doc.Id, name = doc.Name, enabled = doc.Enabled, licenseAssigned = doc.LicenseAssigned, config = cfg,
                dataOutputs = doc.DataOutputs });
        }
        /// <summary>
        /// Output status comes from the data-channel service's video decoder variant.
        /// </summary>
        internal IResult GetVideoDecoderDataOutputs(int id, DataChannelEndpointService dataChannels)
        {
            var doc = db.VideoDecoders.FindById(id);
            return doc == null ? Results.NotFound() : Results.Ok(dataChannels.VideoDecoderOutputStatuses(doc));
        }
    }
}
