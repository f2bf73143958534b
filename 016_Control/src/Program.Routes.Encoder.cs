/*
 * HTTP handlers for the video and audio encoders, added to the shared Handlers class and backed by
 * the stored encoder, channel and audio IO collections. Each mutating handler follows the same
 * order. It loads the document by id and returns 404 if it is missing. It checks every input and
 * returns 400 before anything is written. Then it persists, re-evaluates double processing on any
 * affected source channel, writes an audit entry and publishes a bus topic. Only after that does
 * it apply the change to a running pipeline and reconcile data channels. Reads expose secrets only
 * as "set" flags, and updates that send a blank secret keep the stored one.
 */
using System.Text.Json;
using Airlock.AudioEncode;
using Airlock.Control;
using Airlock.Control.Redundancy;
using Airlock.Encode;
using Airlock.Engine;
using Airlock.Streaming.Aac;
using LiteDB;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

/// <summary>
/// The REST surface for the video and audio encoders over <see cref="EncodeService"/> and
/// <see cref="AudioEncodeService"/>: config read/write, enable/disable, seat assignment and the live status.
/// Invalid config → 400 with the reason.
/// </summary>
internal partial class Program
{
    private sealed partial class Handlers
    {
        /// <summary>
        /// Builds a flat response that mixes document fields (Name, DataInputs) with config fields.
        /// The config is normalized in memory, but nothing is written back to the store here.
        /// </summary>
        public IResult GetVideoEncoderConfig(int id)
        {
            var doc = db.VideoEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            // An encoder that was never configured still answers with a complete default shape
            // instead of failing on a null config.
            var c = doc.Config ?? new EncodeConfig();
            c.Normalize();
            // secrets are never echoed, only whether one is set
            return Results.Ok(new
            {
                doc.Name, c.SourceKind, c.SourceChannel, c.NdiSourceName,
                c.VideoEncoderElement, c.Deinterlace, c.Width, c.Height, c.FpsNum, c.FpsDen, c.TsVideoPid, c.TsServiceId,
                c.Transport, c.SrtMode, c.SrtHost, c.SrtPort, c.SrtLatencyMs, SrtPassphraseSet = c.SrtPassphrase.Length > 0, c.SrtPbKeyLen, c.SrtStreamId,
                c.SrtPacketFilter, c.UdpHost, c.UdpPort, c.UdpTtl, c.UdpMulticastInterface,
                c.Scte35Enabled, c.Scte35Pid, c.Scte35NullIntervalMs,
                c.AudioEnabled, c.AudioEncoderElement, c.AudioPid, c.AudioSampleRate, c.AudioChannels,
                c.TargetLufs, c.TruePeakCeilingDb, c.AudioProcessing, c.DataChannelEnabled, c.DataPid, doc.DataInputs,
            });
        }

        /// <summary>
        /// Returns 404 for an unknown encoder. Otherwise it returns the live status of that
        /// encoder's data inputs, computed by the data channel service from the stored document.
        /// </summary>
        public IResult GetVideoEncoderDataInputs(int id, DataChannelEndpointService dataChannels)
        {
            var doc = db.VideoEncoders.FindById(id);
            return doc == null ? Results.NotFound() : Results.Ok(dataChannels.VideoEncoderInputStatuses(doc));
        }

        /// <summary>
        /// Every check runs before the single db Update. A 400 from any later check returns before
        /// Update, so nothing is stored, even though doc.Name may already have been changed in
        /// memory.
        /// </summary>
        public async Task<IResult> UpdateVideoEncoderConfig(int id, UpdateVideoEncoderRequest req,
            EncodeService encode, DataChannelEndpointService dataChannels, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.VideoEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            if (req.Config == null) return Results.BadRequest(new { error = "config required" });
            var cfg = req.Config;
            var prev = doc.Config ?? new EncodeConfig();
            prev.Normalize();
            // A GET only returns SrtPassphraseSet, so a client that echoes the config back sends
            // an empty passphrase. Treating null or empty as "keep" stops that round trip from
            // wiping the stored secret.
            if (string.IsNullOrEmpty(cfg.SrtPassphrase)) cfg.SrtPassphrase = prev.SrtPassphrase; // echo-preserve
            // A null AudioProcessing keeps the stored DSP settings, which are normally edited
            // through SetVideoEncoderAudioProcessing.
            cfg.AudioProcessing ??= prev.AudioProcessing;
            // Validation runs after the merges above, so it sees the effective passphrase and
            // processing settings rather than the blanks the client sent.
            var cfgErr = cfg.Validate();
            if (cfgErr != null) return Results.BadRequest(new { error = cfgErr });
            // a channel source must be a video-delay channel
            if (cfg.SourceKind == "channel" && (db.Channels.FindById(cfg.SourceChannel) is not { Kind: ChannelKind.Video }))
                return Results.BadRequest(new { error = $"sourceChannel {cfg.SourceChannel} is not a video delay channel" });
            // The name changes only when the request carries one, and a null Name leaves it
            // untouched. For example, "  Main  " trims to "Main" (4 chars) and is accepted, while
            // "   " trims to length 0 and is rejected.
            if (req.Name is { } encoderName)
            {
                var trimmed = encoderName.Trim();
                if (trimmed.Length is > 40 or 0) return Results.BadRequest(new { error = "name must be 1–40 characters" });
                doc.Name = trimmed;
            }
            // A null DataInputs leaves the stored inputs unchanged. A non-null list, even an empty
            // one, replaces them once it passes validation.
            if (req.DataInputs is { } dataInputs)
            {
                var dataErr = DataChannelValidation.ValidateInputs(dataInputs);
                if (dataErr != null) return Results.BadRequest(new { error = dataErr });
                doc.DataInputs = dataInputs;
            }

            // Captured before the config is replaced so the old source channel can be re-evaluated
            // once the encoder stops pointing at it; 0 means "no channel source" and skips the
            // second re-evaluation.
            var prevSourceChannel = prev.SourceKind == "channel" ? prev.SourceChannel : 0;
            // The one Update writes the whole document, including any name and data inputs
            // assigned above.
            doc.Config = cfg;                                          // persisted either way
            db.VideoEncoders.Update(doc);
            // Double processing is re-evaluated for the new source channel, and for the old one
            // too when the source moved.
            ReevaluateDoubleProcessing(cfg.SourceChannel);
            // Example: the source moves from channel 3 to channel 5. Channel 5 was re-evaluated
            // just above, and channel 3 is re-evaluated here. If the previous source was not a
            // channel, prevSourceChannel is 0 and this step is skipped.
            if (prevSourceChannel > 0 && prevSourceChannel != cfg.SourceChannel) ReevaluateDoubleProcessing(prevSourceChannel);
            // The doubled braces produce literal JSON braces. The "out" field is "udp:host:port"
            // when Transport is "udp" and "srt:mode:port" otherwise, for example
            // "srt:listener:9000".
            audit.Write(0, "ENCODE_CONFIG", "rest", ActorName(user),
                $"{{\"encoder\":{id},\"element\":\"{cfg.EncoderFactoryName()}\",\"out\":\"{(cfg.Transport == "udp" ? $"udp:{cfg.UdpHost}:{cfg.UdpPort}" : $"srt:{cfg.SrtMode}:{cfg.SrtPort}")}\"}}");
            // Published after the store write, so subscribers that reload see the new config.
            bus.Publish("videoEncoders");
            // Awaited before Status is read, so the returned status reflects the reconfigured
            // pipeline.
            await encode.ReconfigureAsync(id);                         // live-apply into a running pipeline
            // Runs after persistence because the data inputs may have just changed.
            dataChannels.Reconcile();
            return Results.Ok(encode.Status(id));
        }

        /// <summary>
        /// Order matters: stop the pipeline, read the source channel, delete, re-evaluate that
        /// channel, then audit, publish and reconcile.
        /// </summary>
        public async Task<IResult> DeleteVideoEncoder(int id, EncodeService encode, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.VideoEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            if (doc.Enabled) await encode.DisableAsync(id);            // stop the pipeline first
            // Read before the delete; after it the config is no longer available to find which
            // channel needs its double processing re-evaluated.
            var sourceCh = doc.Config?.SourceKind == "channel" ? doc.Config.SourceChannel : 0;
            // The in-memory doc stays usable after the delete, and the audit entry below reads its
            // Name.
            db.VideoEncoders.Delete(id);
            // Only an encoder that used a channel source affects double processing; 0 means there
            // is nothing to re-evaluate.
            if (sourceCh > 0) ReevaluateDoubleProcessing(sourceCh);
            // Serialize turns the name into a quoted, escaped JSON string, while the id is
            // interpolated as a bare number.
            audit.Write(0, "ENCODE_DELETED", "rest", ActorName(user), $"{{\"encoder\":{id},\"name\":{JsonSerializer.Serialize(doc.Name)}}}");
            bus.Publish("videoEncoders");
            // This handler has no DataChannelEndpointService parameter, so it resolves the service
            // from the application's service provider.
            app.Services.GetRequiredService<DataChannelEndpointService>().Reconcile();
            return Results.NoContent();
        }

        /// <summary>
        /// The enabled flag is stored first, then data channels are reconciled, and only then is
        /// the pipeline started or stopped. Enable is synchronous, while DisableAsync is awaited so
        /// the response follows the stop.
        /// </summary>
        public async Task<IResult> EnableVideoEncoder(int id, EncodeToggleRequest req,
            EncodeService encode, DataChannelEndpointService dataChannels, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.VideoEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            doc.Enabled = req.Enabled;                                 // persists across restart
            db.VideoEncoders.Update(doc);
            dataChannels.Reconcile();
            if (req.Enabled) encode.Enable(id);
            else await encode.DisableAsync(id);
            // Enabling or disabling changes what feeds the source channel, so its double
            // processing is re-evaluated afterwards.
            if (doc.Config?.SourceKind == "channel") ReevaluateDoubleProcessing(doc.Config.SourceChannel);
            audit.Write(0, req.Enabled ? "ENCODE_ENABLE" : "ENCODE_DISABLE", "rest", ActorName(user), $"{{\"encoder\":{id}}}");
            bus.Publish("videoEncoders");
            // The response is the encoder's status after the toggle.
            return Results.Ok(encode.Status(id));
        }

        /// <summary>
        /// Replaces only the AudioProcessing part of the config and leaves every other field as
        /// stored. The "mode" in the response tells the client whether the change reached a running
        /// pipeline ("live") or was only saved ("persisted").
        /// </summary>
        public IResult SetVideoEncoderAudioProcessing(int id, AudioProcessingSettings req,
            EncodeService encode, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.VideoEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            var v = req.Validate();                         // fail-fast on impossible filter settings
            if (v != null) return Results.BadRequest(new { error = v });
            // A default config is created when none exists, so DSP settings can be saved on an
            // encoder that has never been configured.
            doc.Config ??= new EncodeConfig();
            doc.Config.AudioProcessing = req;
            db.VideoEncoders.Update(doc);
            if (doc.Config.SourceKind == "channel")
                ReevaluateDoubleProcessing(doc.Config.SourceChannel);
            var pushed = encode.PushAudioProcessing(id, req);   // true when applied to a running pipeline
            // bool.ToString gives "True" or "False", so each flag is lower-cased to form valid
            // JSON literals.
            audit.Write(0, "ENCODE_AUDIO_PROCESSING", "rest", ActorName(user),
                $"{{\"encoder\":{id},\"enabled\":{req.Enabled.ToString().ToLowerInvariant()},\"gainDb\":{req.GainDb}," +
                $"\"eq\":{req.EqEnabled.ToString().ToLowerInvariant()},\"comp\":{req.Compressor.Enabled.ToString().ToLowerInvariant()},\"live\":{pushed.ToString().ToLowerInvariant()}}}");
            bus.Publish("videoEncoders");
            return Results.Ok(new { mode = pushed ? "live" : "persisted" });
        }

        /// <summary>
        /// The seat count is checked only on a transition from unassigned to assigned. Re-assigning
        /// an encoder that already holds a seat, or releasing one, never fails. Example: with used
        /// 4 and seated 4, assigning a fifth encoder returns "no free encoder seats (4/4 used)".
        /// </summary>
        public async Task<IResult> LicenseVideoEncoder(int id, EncodeLicenseRequest req,
            EncodeService encode, System.Security.Claims.ClaimsPrincipal user)
        {
            var doc = db.VideoEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            if (req.Assigned && !doc.LicenseAssigned)
            {
                var (used, seated) = encode.SeatUsage();
                if (used >= seated) return Results.BadRequest(new { error = $"no free encoder seats ({used}/{seated} used) — activate more ENCODE seats or release one" });
            }
            doc.LicenseAssigned = req.Assigned;
            db.VideoEncoders.Update(doc);
            audit.Write(0, req.Assigned ? "ENCODE_SEAT_ASSIGNED" : "ENCODE_SEAT_RELEASED", "rest", ActorName(user), $"{{\"encoder\":{id}}}");
            bus.Publish("videoEncoders");
            // The pipeline is reconfigured after the seat bit is stored, so a seat change affects
            // a running encoder as well.
            await encode.ReconfigureAsync(id);
            return Results.Ok(encode.Status(id));
        }

        /// <summary>
        /// Unlike the encoder seat handler, this one stores the assignment without a seat-count
        /// check. The response reports the stored flag separately from the licence-derived
        /// "effective" and "watermarked" values for the channel's kind.
        /// </summary>
        public IResult LicenseChannelDelay(int n, EncodeLicenseRequest req,
            System.Security.Claims.ClaimsPrincipal user)
        {
            var ch = db.Channels.FindById(n);
            if (ch == null) return Results.NotFound();
            ch.DelayLicenseAssigned = req.Assigned;
            db.Channels.Update(ch);
            // Delay seat entries are audited against channel n, whereas encoder entries use 0.
            audit.Write(n, req.Assigned ? "DELAY_SEAT_ASSIGNED" : "DELAY_SEAT_RELEASED", "rest", ActorName(user), "{}");
            bus.Publish("channels");
            var kind = ch.Kind;
            return Results.Ok(new
            {
                assigned = ch.DelayLicenseAssigned,
                effective = license.SeatedDelayChannels(kind).Contains(n),
                watermarked = license.DelayWatermarked(n, kind),
            });
        }

        /// <summary>Every audio encoder with its row state + the audio-encode seat usage.</summary>
        public IResult ListAudioEncoders(AudioEncodeService aenc)
        {
            // SeatUsage yields the used and seated counts, and the response exposes the seated
            // count under the key "enabled".
            var (used, seated) = aenc.SeatUsage();
            // Rows are ordered by Id so the list keeps a stable order across calls.
            var rows = db.AudioEncoders.FindAll().OrderBy(e => e.Id).Select(e => AudioEncoderRowFor(e, aenc)).ToList();
            return Results.Ok(new { enabled = seated, used, rows });
        }

        /// <summary>Create a new (disabled, default-config) audio encoder with a trimmed 1–40 char name.</summary>
        public IResult CreateAudioEncoder(CreateAudioEncoderRequest req, AudioEncodeService aenc,
            System.Security.Claims.ClaimsPrincipal user)
        {
            // A missing name is treated as empty and rejected by the length check.
            var name = (req.Name ?? "").Trim();
            if (name.Length is > 40 or 0) return Results.BadRequest(new { error = "name must be 1–40 characters" });
            var doc = new AudioEncoderDoc { Name = name, Config = new() };
            db.AudioEncoders.Insert(doc);
            // doc.Id is read after Insert, which fills in the generated id for the new document.
            audit.Write(0, "AENCODE_CREATED", "rest", ActorName(user), $"{{\"id\":{doc.Id},\"name\":{JsonSerializer.Serialize(name)}}}");
            bus.Publish("audioEncoders");
            return Results.Ok(AudioEncoderRowFor(doc, aenc));
        }

        /// <summary>Which rendition profiles the console offers, with their supported sample rates, the per-rate
        /// bitrate ladder, and whether the active licence carries the <c>XHEAAC</c> feature. Publish still refuses
        /// xHE-AAC without the licence.</summary>
        public IResult GetAudioCodecProfiles()
        {
            // The licence is checked once here and then applied to every profile row below.
            var xheLicensed = license.HasFeature("XHEAAC");
            // Each tuple maps a console codec key to its CodecProfile. For every supported rate,
            // the ladder is keyed by the rate as a string (JSON object keys) and its bitrates are
            // divided by 1000, so 64000 becomes 64 kbps. "entitled" is true for every profile
            // except xHE-AAC, which is entitled only when the XHEAAC feature is present.
            var rows = new[]
            {
                ("aacLc", CodecProfile.AAClc),
                ("heV1", CodecProfile.HE_AAC),
                ("heV2", CodecProfile.HEv2_AAC),
                ("xheAac", CodecProfile.XheAac),
            }.Select(p => new
            {
                codec = p.Item1,
                rates = AacProfiles.GetSupportedSampleRates(p.Item2),
                bitratesKbpsByRate = AacProfiles.GetSupportedSampleRates(p.Item2).ToDictionary(
                    r => r.ToString(),
                    r => AacProfiles.GetAllowedBitrates(p.Item2, r)
                        .Select(b => b / 1000)
                        .ToArray()),
                xheOnly = p.Item2 == CodecProfile.XheAac,
                entitled = p.Item2 != CodecProfile.XheAac || xheLicensed,
            }).ToList();
            return Results.Ok(rows);
        }

        /// <summary>One encoder's named config: source, renditions, silence detection, the egress outputs and the
        /// auto-cue. Secrets (stream keys, passwords, s3 secret key) are set-only and surface as a bare flag.</summary>
        public IResult GetAudioEncoder(int id)
        {
            // Returns 404 for an unknown id.
            var doc = db.AudioEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            // Falls back to defaults so an unconfigured encoder still returns the full nested
            // shape. Normalize works on the in-memory object only, and no Update follows.
            var c = doc.Config ?? new AudioEncoderConfig();
            c.Normalize();
            // RTMP stream keys and passwords, HLS secret keys and passwords, and Icecast passwords
            // become *Set booleans computed from a non-zero length. Other fields, including the
            // HLS AccessKey, are returned as stored.
            return Results.Ok(new
            {
                doc.Id, doc.Name, doc.Enabled, doc.LicenseAssigned,
                dataGpio = doc.DataGpio,
                dataInputs = doc.DataInputs,
                config = new
                {
                    sourceKind = c.SourceKind, sourceChannel = c.SourceChannel, ndiSourceName = c.NdiSourceName,
                    channels = c.Channels, audioIoId = c.AudioIoId, deviceChannelOffset = c.DeviceChannelOffset,
                    audioProcessing = c.AudioProcessing,
                    loudnessEnabled = c.LoudnessEnabled, targetLufs = c.TargetLufs, truePeakCeilingDb = c.TruePeakCeilingDb,
                    silenceDetectEnabled = c.SilenceDetectEnabled, silenceThresholdDbFs = c.SilenceThresholdDbFs,
                    silenceHoldSeconds = c.SilenceHoldSeconds, silenceHysteresisDb = c.SilenceHysteresisDb,
                    silenceRestoreSeconds = c.SilenceRestoreSeconds,
                    renditions = c.Renditions,
                    rtp = c.Rtp,
                    aes67 = c.Aes67,
                    rtmp = c.Rtmp.Select(o => new { o.Name, o.Enabled, o.Url, streamKeySet = o.StreamKey.Length > 0, o.Username, passwordSet = o.Password.Length > 0, o.Rendition }),
                    hls = new
                    {
                        enabled = c.Hls.Enabled, segmentSeconds = c.Hls.SegmentSeconds, windowSegments = c.Hls.WindowSegments,
                        programDateTime = c.Hls.ProgramDateTime, container = c.Hls.Container,
                        outputs = c.Hls.Outputs.Select(o => new
                        {
                            o.Kind, o.Name, o.Enabled,
                            o.Bucket, o.Region, o.KeyPrefix, o.AccessKey, secretSet = o.SecretKey.Length > 0,
                            o.Host, o.Port, o.Username, passwordSet = o.Password.Length > 0, o.RemotePath,
                            o.Directory,
                        }),
                    },
                    icecast = c.Icecast.Select(o => new
                    {
                        o.Name, o.Enabled, o.Host, o.Port, o.Mount, o.Username,
                        passwordSet = o.Password.Length > 0, o.Protocol, o.IcyName, o.IcyGenre, o.IcyUrl,
                        o.IcyPublic, o.Codec, o.Profile, o.BitrateKbps, o.SampleRate,
                    }),
                    autoCue = c.AutoCue,
                },
            });
        }

        /// <summary>Update one encoder's named config. Invalid → 400 with the reason; the LicenseAssigned seat bit
        /// is not touched by this editor. A running encoder is reconfigured in place.</summary>
        public async Task<IResult> UpdateAudioEncoder(int id, UpdateAudioEncoderRequest req,
            AudioEncodeService aenc, DataChannelEndpointService dataChannels, System.Security.Claims.ClaimsPrincipal user)
        {
            // The seat bit is never read from the request. Watermarked and SuppressOutputs are
            // copied from the stored config. As in the video update, a 400 at any step returns
            // before the single Update, so nothing is stored.
            var doc = db.AudioEncoders.FindById(id);
            if (doc == null) return Results.NotFound();
            if (req.Config == null) return Results.BadRequest(new { error = "config required" });
            var cfg = req.Config;
            var current = doc.Config ?? new AudioEncoderConfig();
            current.Normalize();
            cfg.MergeSecretsFrom(current);                      // echo-preserve set-only secrets
            cfg.AudioProcessing ??= current.AudioProcessing;    // keep the stored DSP params on a config save
            cfg.Watermarked = current.Watermarked;             // server-only: never taken from the client
            cfg.SuppressOutputs = current.SuppressOutputs;     // server-only too
            // Validation runs after the secrets and server-only fields are merged, so it checks
            // the config exactly as it would be stored.
            var cfgErr = cfg.Validate();
            if (cfgErr != null) return Results.BadRequest(new { error = cfgErr });
            // xHE-AAC is licence-gated: no feature, no xHE-AAC.
            if (cfg.UsesXheAac() && !license.HasFeature("XHEAAC"))
                return Results.BadRequest(new { error = "xHE-AAC is not licensed on this instance — remove the xHE-AAC rendition or install a licence with the XHEAAC feature" });
            // Example: a 4-channel input with offset 2 and 2 channels needs 2 + 2 = 4 and fits.
            // Offset 3 with 2 channels needs 5 and is rejected.
            if (cfg.SourceKind == "device")
            {
                // a device source must be an input, and the capture window must fit the device's channels
                var dev = db.AudioIo.FindById(cfg.AudioIoId);
                if (dev == null) return Results.BadRequest(new { error = "unknown audio IO object" });
                if (dev.Direction != "input") return Results.BadRequest(new { error = $"'{dev.Name}' is not an input" });
                if (cfg.DeviceChannelOffset + cfg.Channels > dev.Channels)
                    return Results.BadRequest(new { error = $"capture window exceeds '{dev.Name}' ({dev.Channels} ch)" });
            }
            if (req.Name is { } audioEncoderName)
            {
                var trimmed = audioEncoderName.Trim();
                if (trimmed.Length is > 40 or 0) return Results.BadRequest(new { error = "name must be 1–40 characters" });
                doc.Name = trimmed;
            }
            // The config is attached before the GPIO and data input checks, but a later 400
            // returns before the Update below.
            doc.Config = cfg;
            // Each entry needs a slot from 0 to 255 and a non-blank deviceId. An entry without an
            // Id gets the first 8 hex digits of a new GUID, since the "n" format has no hyphens.
            if (req.DataGpio is { } dataGpio)
            {
                foreach (var g in dataGpio)
                {
                    if (g.Slot is < 0 or > 255) return Results.BadRequest(new { error = "dataGpio slot must be 0..255" });
                    if (string.IsNullOrWhiteSpace(g.DeviceId)) return Results.BadRequest(new { error = "dataGpio deviceId required" });
                    if (string.IsNullOrEmpty(g.Id)) g.Id = Guid.NewGuid().ToString("n")[..8];
                }

                // Duplicates are checked after the per-entry loop. For example, slots [1, 1] form
                // a group of 2 and are rejected.
                if (dataGpio.GroupBy(g => g.Slot).Any(grp => grp.Count() > 1))
                    return Results.BadRequest(new { error = "dataGpio slots must be unique" });
                doc.DataGpio = dataGpio;
            }
            if (req.DataInputs is { } dataInputs)
            {
                var dataErr = DataChannelValidation.ValidateInputs(dataInputs);
                if (dataErr != null) return Results.BadRequest(new { error = dataErr });
                doc.DataInputs = dataInputs;
            }
            // One Update stores the name, config, GPIO and data inputs together.
            db.AudioEncoders.Update(doc);
            audit.Write(0, "AENCODE_CONFIG", "rest", ActorName(user),
                $"{{\"id\":{id},\"sourceKind\":\"{cfg.SourceKind}\",\"renditions\":{cfg.Renditions.Count}}}");
            bus.Publish("audioEncoders");
            // a running encoder re-publishes the new config before the response is returned
            if (doc.Enabled) await aenc.ReconfigureAsync(id);
            // Data channels are reconciled whether or not the encoder is enabled, because the data
            // inputs may have changed either way.
            dataChannels.Reconcile();
            // Returns the same row shape the list uses, so the client can replace the row in
            // place.
            return Results.Ok(AudioEncoderRowFor(doc, aenc));
        }

        /// <summary>The in-band metadata input status for one audio encoder.</summary>
        public IResult GetAudioEncoderDataInputs(int id, DataChannelEndpointService dataChannels)
        {
            var doc = db.AudioEncoders.FindById(id);
            // Unlike the video handler, this one asks for the audio encoder's statuses through
            // EncoderInputStatuses.
            return doc == null ? Results.NotFound() : Results.Ok(dataChannels.EncoderInputStatuses(doc));
        }
    }
}
