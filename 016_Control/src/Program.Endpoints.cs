/*
 * Per-channel REST handlers that mostly follow one path: find the running channel and/or its
 * stored LiteDB document, validate the request, apply it to the running channel, write it back to
 * the document, record an audit entry naming the caller, and publish a bus topic so listeners
 * refresh. A missing channel gives 404, bad input 400, a state conflict 409, and a change that
 * took effect 202 (deletion gives 204). The getters return one settings section of the stored
 * document, not live runtime state. Lock-to links are stored on the follower's document and
 * reloaded into `locks`, which `CensorCommand` then consults to refuse commands sent directly to
 * followers.
 */
using System.Security.Claims;
using System.Text.Json;
using Airlock.Control;
using Airlock.Control.Redundancy;
using Airlock.Engine;
using LiteDB;

partial class Program
{
    /// <summary>Per-channel REST handlers; the shared services (channels, locks, audit, db, bus) are held by the other parts.</summary>
    private sealed partial class Endpoints
    {
        /// <summary>
        /// Teardown order matters: the channel must already be disabled, its audio delay is
        /// stopped, the runtime channel is removed, and only then are dependent records, follower
        /// links and files cleared.
        /// </summary>
        internal async Task<IResult> DeleteChannel(int n, AudioDelayService audioDelay, ClaimsPrincipal user)
        {
            var doc = db.Channels.FindById(n);
            if (doc is null) return Results.NotFound();
            // An enabled channel is never deleted; the client must call SetEnabled with false
            // first.
            if (doc.Enabled) return Results.Conflict(new { error = "disable the channel first" });
            // Only audio channels have an audio delay to stop, and it is stopped before the
            // runtime removal is attempted.
            if (doc.Kind == ChannelKind.Audio) await audioDelay.DisableAsync(n);
            // If the runtime refuses removal the request ends with 409, but the audio delay
            // stopped above stays stopped.
            if (!channels.DeleteChannel(n)) return Results.Conflict(new { error = "channel is still running" });
            // Every collection keyed by ChannelId is purged so no GPI/GPO mapping, schedule or
            // data route still refers to channel n.
            db.LwrpGpiMappings.DeleteMany(m => m.ChannelId == n);
            db.LwrpGpoMappings.DeleteMany(m => m.ChannelId == n);
            db.AudioFillSchedules.DeleteMany(s => s.ChannelId == n);
            db.CensorSchedules.DeleteMany(s => s.ChannelId == n);
            db.VideoFillSchedules.DeleteMany(s => s.ChannelId == n);
            db.DataRoutes.DeleteMany(r => r.ChannelId == n);
            // Followers of the deleted channel are released.
            foreach (var follower in db.Channels.Find(d => d.LockToChannelId == n).ToList())
            {
                // The follow loop works over a ToList snapshot because each follower is updated
                // while the query would otherwise still be enumerating.
                follower.LockToChannelId = null;
                db.Channels.Update(follower);
                // The follower may not be loaded at runtime, hence the null-conditional call; its
                // stored link is cleared either way.
                channels.Get(follower.Id)?.SetLockedTo(null);
            }
            // One topic is published for each collection touched above.
            bus.Publish("channels");
            bus.Publish("lwrpGpiMappings");
            bus.Publish("lwrpGpoMappings");
            bus.Publish("audioFillSchedules");
            bus.Publish("censorSchedules");
            bus.Publish("videoFillSchedules");
            bus.Publish("dataRoutes");
            // Per-channel files are named by channel number under relative audio/ and encode/
            // paths, so they resolve against the process working directory.
            foreach (var path in new[] { $"audio/ch{n}.json", $"audio/ch{n}.beat", $"audio/ch{n}.tap", $"encode/ch{n}.json", $"encode/ch{n}.ring", $"encode/ch{n}.preview.jpg" })
            {
                // Errors such as a file in use are swallowed so leftover files never fail the
                // delete; a file that does not exist raises nothing.
                try { File.Delete(path); } catch { }
            }
            // The detail is an empty JSON object because the deleted channel has no settings left
            // to record.
            audit.Write(n, "CHANNEL_DELETE", "rest", ActorName(user), "{}", 0, 0);
            return Results.NoContent();
        }

        internal IResult SetEnabled(int n, EnabledRequest req, ClaimsPrincipal user)
        {
            // A false return from the channel service means no such channel; enabling is delegated
            // entirely to that service.
            if (!channels.SetEnabled(n, req.Enabled)) return Results.NotFound();
            // The audit event name is chosen by the requested state, not the previous one.
            audit.Write(n, req.Enabled ? "CHANNEL_ENABLE" : "CHANNEL_DISABLE", "rest", ActorName(user), "{}", 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult SetName(int n, NameRequest req, ClaimsPrincipal user)
        {
            // A null name is treated as empty, then trimmed; for example, "  Studio A  " becomes
            // "Studio A" (8 characters).
            string name = (req.Name ?? "").Trim();
            // Length is checked after trimming, so a whitespace-only name becomes empty and is
            // rejected, as is a 25-character name.
            if (name.Length is > 24 or 0) return Results.BadRequest(new { error = "name must be 1–24 characters" });
            // The allowed set excludes quotes and backslashes, which lets the name be concatenated
            // straight into the audit JSON below; IsLetterOrDigit is Unicode-aware, so accented
            // letters pass.
            if (!name.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_'))
                return Results.BadRequest(new { error = "name may contain letters, digits, spaces, and - _ . only" });
            if (!channels.SetName(n, name)) return Results.NotFound();
            audit.Write(n, "SET_NAME", "rest", ActorName(user), "{\"name\":\"" + name + "\"}", 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult SetSource(int n, SourceRequest req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            // SetSource reports whether switching source cleared the channel's policies, and that
            // flag is recorded in the audit.
            bool policiesCleared = rt.SetSource(req.NdiName);
            // JsonSerializer escapes the NDI name (null becomes null), and bool.ToString gives
            // "True"/"False", so it is lowercased for JSON.
            audit.Write(n, "SET_SOURCE", "rest", ActorName(user), $"{{\"ndiName\":{JsonSerializer.Serialize(req.NdiName)},\"policiesCleared\":{policiesCleared.ToString().ToLowerInvariant()}}}", 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult SetDelayMode(int n, DelayModeRequest req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            if (req.Mode is not ("toAsset" or "toTime")) return Results.BadRequest(new { error = "mode must be 'toAsset' or 'toTime'" });
            // Only toTime needs a positive target; toAsset may omit it.
            if (req.Mode == "toTime" && req.TargetSeconds is null or <= 0) return Results.BadRequest(new { error = "toTime requires targetSeconds > 0" });
            // Without a target the stored target defaults to 4 seconds; with toTime and 6 it is 6.
            double target = req.TargetSeconds ?? 4;
            bool loopFill = req.LoopFill ?? false;
            // Only the two rejection results below stop the request; any other result is treated
            // as success and persisted.
            switch (rt.TryApplyDelayMode(req.Mode, target, loopFill))
            {
                case FillAssignResult.RejectedNotLive:
                    return Results.Conflict(new { error = "delay mode can only be changed while Live" });
                case FillAssignResult.RejectedDepthLicence:
                    // The message reports the channel's effective cap, the smaller of its own max
                    // depth and the global cap.
                    return Results.BadRequest(new { error = $"targetSeconds exceeds the delay cap ({rt.EffectiveMaxDepthSeconds}s = min(channel maxDepth, global MaxDelayCapSeconds))" });
            }
            var doc = db.Channels.FindById(n);
            doc.DelayMode = req.Mode;
            doc.TargetDelaySeconds = target;
            doc.LoopFill = loopFill;
            db.Channels.Update(doc);
            // The audit records the target actually stored, including the 4-second default.
            audit.Write(n, "SET_DELAY_MODE", "rest", ActorName(user), $"{{\"mode\":\"{req.Mode}\",\"targetSeconds\":{target},\"loopFill\":{loopFill.ToString().ToLowerInvariant()}}}", 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult SetDepthMaintenance(int n, DepthMaintenanceRequest req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            var doc = db.Channels.FindById(n);
            // Both the running channel and its stored document must exist, because both are
            // updated below.
            if (rt is null || doc is null) return Results.NotFound();
            // Both ranges are inclusive; 0 or 3601 seconds is rejected before anything changes.
            if (req.SpacingSeconds is < 1 or > 3600) return Results.BadRequest(new { error = "spacingSeconds must be 1–3600" });
            if (req.AlarmPercent is < 1 or > 90) return Results.BadRequest(new { error = "alarmPercent must be 1–90" });
            // The runtime is updated first, then the same three values are persisted so they
            // survive a reload.
            rt.SetDepthMaintenance(req.Enabled, req.SpacingSeconds, req.AlarmPercent);
            doc.DepthMaintenance = req.Enabled;
            doc.DepthMaintSpacingSeconds = req.SpacingSeconds;
            doc.DepthErosionAlarmPercent = req.AlarmPercent;
            db.Channels.Update(doc);
            audit.Write(n, "SET_DEPTH_MAINTENANCE", "rest", ActorName(user), $"{{\"enabled\":{req.Enabled.ToString().ToLowerInvariant()},\"spacingSeconds\":{req.SpacingSeconds},\"alarmPercent\":{req.AlarmPercent}}}", 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        /// <summary>
        /// A null ChannelId unlocks the channel and skips all validation.
        /// </summary>
        internal IResult SetLockTo(int n, LockToRequest req, ClaimsPrincipal user)
        {
            var doc = db.Channels.FindById(n);
            if (doc is null) return Results.NotFound();
            // Only a new leader is validated; re-sending the current one is accepted as is.
            if (req.ChannelId is int leader && leader != doc.LockToChannelId)
            {
                // The checks keep every lock one level deep: no self-lock, no unknown leader, no
                // leader that is itself a follower, and no follower that has followers of its own.
                // For example, with 3 locked to 1, locking 5 to 3 fails as a chain, and locking 1
                // to 2 fails because 3 follows 1.
                if (leader == n) return Results.BadRequest(new { error = "a channel cannot lock to itself" });
                var leaderDoc = db.Channels.FindById(leader);
                if (leaderDoc is null) return Results.BadRequest(new { error = "unknown channel" });
                if (leaderDoc.LockToChannelId is int chained)
                    return Results.BadRequest(new { error = $"channel {leader} is itself locked to channel {chained} — chains are not allowed" });
                if (db.Channels.Find(d => d.LockToChannelId == n).Any())
                    return Results.BadRequest(new { error = "other channels are locked to this one — unlock them first (chains are not allowed)" });
            }
            // The link is stored before locks.Reload, and only after that is the runtime follower
            // told its new leader.
            doc.LockToChannelId = req.ChannelId;
            db.Channels.Update(doc);
            locks.Reload();
            channels.Get(n)?.SetLockedTo(req.ChannelId);
            // The leader is written as a number or as JSON null when unlocking.
            audit.Write(n, req.ChannelId is null ? "CHANNEL_UNLOCK" : "CHANNEL_LOCK_TO", "rest", ActorName(user), "{\"leader\":" + (req.ChannelId?.ToString() ?? "null") + "}", 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult SetAudioProcessing(int n, AudioProcessingSettings req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            // Validate returns null when the settings are acceptable, otherwise the message sent
            // back in the 400.
            string? error = req.Validate();
            if (error is not null) return Results.BadRequest(new { error });
            rt.SetAudioProcessing(req);
            var doc = db.Channels.FindById(n);
            doc.AudioProcessing = req;
            db.Channels.Update(doc);
            // Double processing is re-evaluated after saving, against the updated document and
            // every video encoder record.
            rt.EvaluateDoubleProcessing(doc, db.VideoEncoders.FindAll());
            // The audit keeps only a summary (enabled, gain, EQ and compressor switches), not the
            // full settings.
            audit.Write(n, "SET_AUDIO_PROCESSING", "rest", ActorName(user), $"{{\"enabled\":{req.Enabled.ToString().ToLowerInvariant()},\"gainDb\":{req.GainDb},\"eq\":{req.EqEnabled.ToString().ToLowerInvariant()},\"comp\":{req.Compressor.Enabled.ToString().ToLowerInvariant()}}}", 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult GetCensor(int n)
        {
            var doc = db.Channels.FindById(n);
            // This returns the persisted censor section, which may be null if the document never
            // had one.
            return doc is null ? Results.NotFound() : Results.Ok(doc.Censor);
        }

        internal IResult SetCensor(int n, FrameCensorSettings req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            string? error = req.Validate();
            if (error is not null) return Results.BadRequest(new { error });
            rt.SetCensorConfig(req);
            var doc = db.Channels.FindById(n);
            doc.Censor = req;
            db.Channels.Update(doc);
            // Strategy and timing values are written unescaped into the audit JSON.
            audit.Write(n, "SET_CENSOR_CONFIG", "rest", ActorName(user), $"{{\"strategy\":\"{req.Strategy}\",\"sizeMs\":{req.SizeMs},\"preMs\":{req.PreMs},\"postMs\":{req.PostMs},\"heldTimeoutMs\":{req.HeldTimeoutMs}}}", 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult GetTransitionFades(int n)
        {
            var doc = db.Channels.FindById(n);
            return doc is null ? Results.NotFound() : Results.Ok(doc.TransitionFades);
        }

        internal IResult SetTransitionFades(int n, TransitionFadeSettings req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            string? error = req.Validate();
            if (error is not null) return Results.BadRequest(new { error });
            rt.SetTransitionFades(req);
            var doc = db.Channels.FindById(n);
            doc.TransitionFades = req;
            db.Channels.Update(doc);
            // The whole settings object is serialized into the audit detail.
            audit.Write(n, "SET_TRANSITION_FADES", "rest", ActorName(user), JsonSerializer.Serialize(req), 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult GetScte(int n)
        {
            var doc = db.Channels.FindById(n);
            return doc is null ? Results.NotFound() : Results.Ok(doc.Scte);
        }

        internal IResult SetScte(int n, SctePolicySettings req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            string? error = req.Validate();
            if (error is not null) return Results.BadRequest(new { error });
            rt.SetSctePolicy(req);
            var doc = db.Channels.FindById(n);
            doc.Scte = req;
            db.Channels.Update(doc);
            audit.Write(n, "SET_SCTE_POLICY", "rest", ActorName(user), JsonSerializer.Serialize(req), 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult SetScteBlock(int n, string state, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            // The state match is case-sensitive, so "ON" is rejected.
            if (state is not ("on" or "off")) return Results.BadRequest(new { error = "state must be on or off" });
            // The block toggle goes only to the runtime with the actor and source; nothing is
            // persisted or published here.
            rt.SetScteBlock(state == "on", ActorName(user), "rest");
            return Results.Accepted();
        }

        internal IResult GetSilenceDetect(int n)
        {
            var doc = db.Channels.FindById(n);
            return doc is null ? Results.NotFound() : Results.Ok(doc.SilenceDetect);
        }

        internal IResult SetSilenceDetect(int n, SilenceDetectSettings req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            string? error = req.Validate();
            if (error is not null) return Results.BadRequest(new { error });
            rt.SetSilenceDetect(req);
            var doc = db.Channels.FindById(n);
            doc.SilenceDetect = req;
            db.Channels.Update(doc);
            // Booleans are spelled out by hand for the JSON detail.
            audit.Write(n, "SET_SILENCE_DETECT", "rest", ActorName(user), $"{{\"enabled\":{(req.Enabled ? "true" : "false")},\"thresholdDbFs\":{req.ThresholdDbFs},\"holdSeconds\":{req.HoldSeconds}}}", 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult CensorCommand(int n, string cmd, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            // Matching is case-insensitive, so "CensorOn" maps to CensorOn; any other text maps to
            // null.
            FrameCensorCommand? command = cmd.ToLowerInvariant() switch
            {
                "censor" => FrameCensorCommand.Censor,
                "censoron" => FrameCensorCommand.CensorOn,
                "censoroff" => FrameCensorCommand.CensorOff,
                "censorposton" => FrameCensorCommand.CensorPostOn,
                "censorpostoff" => FrameCensorCommand.CensorPostOff,
                "forcecensoroff" => FrameCensorCommand.ForceCensorOff,
                "censorbothon" => FrameCensorCommand.CensorBothOn,
                "censorbothoff" => FrameCensorCommand.CensorBothOff,
                _ => null,
            };
            if (command is null)
                return Results.BadRequest(new { error = "unknown command", valid = "censor|censoron|censoroff|censorposton|censorpostoff|forcecensoroff|censorbothon|censorbothoff" });
            // A follower channel takes its commands from its leader only.
            if (locks.LeaderOf(n) is int leader)
            {
                // A refusal is audited too, and cmd is safe to embed because it matched a
                // letters-only name.
                audit.Write(n, "CMD_REFUSED_LOCKED", "rest", ActorName(user), $"{{\"command\":\"{cmd}\",\"leader\":{leader}}}", 0, 0);
                // The 403 carries the machine-readable code ERR_LOCKED along with the leader
                // number.
                return Results.Json(new { code = "ERR_LOCKED", error = $"channel locked to channel {leader}" }, statusCode: 403);
            }
            // The event name uses the caller's spelling uppercased; for example, "censorOn"
            // becomes "CENSOR_CENSORON".
            audit.Write(n, "CENSOR_" + cmd.ToUpperInvariant(), "rest", ActorName(user), "{}", 0, 0);
            // The command is queued on the channel, and the caller gets 202 once it is queued.
            rt.EnqueueCensor(command.Value);
            return Results.Accepted();
        }

        internal IResult SetSlate(int n, SlateSettings req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            string? error = req.Validate();
            if (error is not null) return Results.BadRequest(new { error });
            // An empty FillId means no fill; a non-empty one must name an existing fill record.
            if (!string.IsNullOrEmpty(req.FillId) && db.Fills.FindById(req.FillId) is null) return Results.BadRequest(new { error = "unknown fill" });
            rt.SetSlateConfig(req);
            var doc = db.Channels.FindById(n);
            doc.Slate = req;
            db.Channels.Update(doc);
            // The fill id is written as JSON null or as a quoted string.
            string fillId = string.IsNullOrEmpty(req.FillId) ? "null" : "\"" + req.FillId + "\"";
            audit.Write(n, "SET_SLATE_CONFIG", "rest", ActorName(user), $"{{\"fillId\":{fillId},\"muteAudio\":{req.MuteAudio.ToString().ToLowerInvariant()}}}", 0, 0);
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult GetAuxAudioTracks(int n)
        {
            var doc = db.Channels.FindById(n);
            // This returns the stored aux audio track list unchanged, with no filtering or runtime
            // lookup.
            return doc is null ? Results.NotFound() : Results.Ok(doc.AuxAudioTracks);
        }
    }
}
