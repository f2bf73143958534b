/*
 * REST handlers for channel triggering, scripts and script variables, channel statistics, watchdog
 * failback, server status, licensing, configuration backup, restart and factory reset, redundancy
 * control, trigger templates, and video and audio fill media. Each handler works through the
 * shared members db, audit, bus, license, redundancy, channels, syncClient and syncServer. Most
 * changes follow one order: validate the input, change the store or runtime, write an audit record
 * tagged "rest" with Actor(user), publish a bus topic so subscribers reload that collection, then
 * return an IResult. Restart and factory reset both end in ScheduleExit, which stops the host only
 * after the response has been returned.
 */
using System.Security.Claims;
using System.Text.Json;
using Airlock.Control;
using Airlock.Control.Redundancy;
using Airlock.Engine;
using Microsoft.AspNetCore.Http;

partial class Program
{
    private sealed partial class ServerHandlers
    {
        internal IResult TriggerChannel(int n, TriggerApiRequest req, ClaimsPrincipal user)
        {
            // The gate's Outcome picks the HTTP result: a missing channel gives a bare 404, an
            // unknown template gives a 404 with an error body, a lock gives 403 with ERR_LOCKED,
            // and any other outcome counts as accepted (202).
            return commandGate.Trigger(n, req.Template, req.Overrides, "rest", Actor(user)) switch
            {
                ChannelCommandGate.Outcome.NotFound => Results.NotFound(),
                ChannelCommandGate.Outcome.UnknownTemplate => Results.NotFound(new { error = "unknown template" }),
                ChannelCommandGate.Outcome.Locked => Results.Json(new { error = "ERR_LOCKED" }, statusCode: 403),
                _ => Results.Accepted(),
            };
        }

        internal IResult RunScript(int id, ScriptEngineService engine, LicenseService license, ClaimsPrincipal user)
        {
            // The licence check runs before the audit write, so unlicensed attempts are not
            // audited. Attempts that Invoke then rejects as not found, disabled or inactive are
            // still audited.
            if (!license.HasFeature("SCRIPTING"))
                return Results.Conflict(new { error = "scripting is not licensed (SCRIPTING feature)" });
            audit.Write(0, "SCRIPT_RUN", "rest", Actor(user), $"{{\"script\":{id}}}", 0, 0);
            if (!engine.Invoke(id))
                return Results.Conflict(new { error = "script not found, disabled, or inactive" });
            return Results.Accepted();
        }

        internal IResult ListScriptVars()
        {
            // Names are sorted case-insensitively. A null or empty stored Type is reported as
            // "string".
            return Results.Ok(db.ScriptVars.FindAll()
                .OrderBy(v => v.Id, StringComparer.OrdinalIgnoreCase)
                .Select(v => new
                {
                    name = v.Id,
                    value = v.Value,
                    type = string.IsNullOrEmpty(v.Type) ? "string" : v.Type,
                    updatedAt = v.UpdatedAt,
                }));
        }

        internal IResult SetScriptVar(string name, ScriptVarRequest req, ClaimsPrincipal user)
        {
            if (string.IsNullOrWhiteSpace(name))
                return Results.BadRequest(new { error = "name required" });
            // An unrecognised type is coerced to "string" instead of being rejected, so "int" is
            // stored as "string". A null Value is stored and returned as an empty string.
            var type = req.Type is "string" or "number" or "bool" or "json" ? req.Type : "string";
            db.ScriptVars.Upsert(new ScriptVarDoc { Id = name, Value = req.Value ?? "", Type = type, UpdatedAt = DateTime.UtcNow });
            // The name goes through JsonSerializer so quotes or backslashes in it cannot break the
            // audit details JSON.
            audit.Write(0, "SCRIPTVAR_SET", "rest", Actor(user), "{\"name\":" + JsonSerializer.Serialize(name) + "}", 0, 0);
            bus.Publish("scriptVars");
            return Results.Ok(new { name, value = req.Value ?? "", type });
        }

        internal IResult DeleteScriptVar(string name, ClaimsPrincipal user)
        {
            // Delete returns false when the name is absent. That case gives a 404 and writes
            // neither an audit record nor a bus event.
            if (!db.ScriptVars.Delete(name))
                return Results.NotFound();
            audit.Write(0, "SCRIPTVAR_DELETE", "rest", Actor(user), "{\"name\":" + JsonSerializer.Serialize(name) + "}", 0, 0);
            bus.Publish("scriptVars");
            return Results.NoContent();
        }

        internal IResult SetSourcePresent(int n, SourcePresentRequest req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt == null)
                return Results.NotFound();
            // Only the in-memory runtime flag changes; no database write happens here. The audit
            // event name follows the new value: true logs DEV_SOURCE_RESTORED and false logs
            // DEV_SOURCE_KILLED.
            rt.SourcePresent = req.Present;
            audit.Write(n, req.Present ? "DEV_SOURCE_RESTORED" : "DEV_SOURCE_KILLED", "rest", Actor(user), "{}", 0, 0);
            return Results.Accepted();
        }

        internal IResult ResetStats(int n, AudioDelayService audioDelay, ClaimsPrincipal user)
        {
            var ch = db.Channels.FindById(n);
            if (ch == null)
                return Results.NotFound();
            // Audio channels keep their statistics in AudioDelayService. Other kinds must also
            // have a runtime entry, and both its ActiveCore and Core counters are cleared.
            if (ch.Kind == ChannelKind.Audio)
            {
                audioDelay.ResetStats(n);
            }
            else
            {
                var rt = channels.Get(n);
                if (rt == null)
                    return Results.NotFound();
                rt.ActiveCore.Counters.Reset();
                rt.Core.Counters.Reset();
            }
            audit.Write(n, "STATS_RESET", "rest", Actor(user), "{}", 0, 0);
            return Results.Accepted();
        }

        internal IResult RequestFailback(ClaimsPrincipal user)
        {
            // Failback is only requested once the watchdog has left Normal. In Normal the call
            // returns 409 and changes nothing.
            if (channels.WatchdogState == WatchdogState.Normal)
                return Results.Conflict(new { error = "watchdog is not in pass-through" });
            channels.RequestFailback();
            audit.Write(0, "FAILBACK_REQUESTED", "rest", Actor(user), "{}", 0, 0);
            return Results.Accepted();
        }

        internal IResult GetServerStatus(ChannelManager mgr, MediaTooling media)
        {
            var status = license.Status();
            var state = redundancy.State;
            var grace = license.BackupGrace();
            var config = redundancy.Config;
            // The banner text depends on the redundancy state. For BackupDisconnected with a known
            // day count, 2 gives the warning "controls LOCK in 2 day(s)" and 5 gives the "5 day(s)
            // remaining" text. A null DaysRemaining gives the plain message, and any other state
            // gives no banner.
            string? banner = state switch
            {
                RedundancyState.BackupGraceExpired =>
                    "Master unreachable 14+ days — local controls locked. DUMP and ROLLOUT remain available.",
                RedundancyState.BackupDisconnected => grace.DaysRemaining is int days
                    ? days <= 2
                        ? $"Master unreachable — local control unlocked; controls LOCK in {days} day(s)"
                        : $"Master unreachable — local control unlocked, {days} day(s) remaining. Local changes are discarded when the master returns."
                    : "Master unreachable — local control unlocked.",
                RedundancyState.BackupTakenOver =>
                    "TAKEN OVER — broadcasting primary NDI names. Rejoin from the Redundancy panel when the master is back.",
                _ => null,
            };
            // An invalid licence gives the unlicensed text when Source is "none", or the reason
            // text otherwise. A valid licence with 3 offline failures shows "(3/30 days)". A valid
            // licence with no offline failures has no warning.
            string? licenseWarning = !status.Valid
                ? status.Source == "none"
                    ? "Unlicensed — channel outputs carry burnt-in watermarks and audio tones"
                    : "License problem: " + status.Reason + " — outputs carry watermarks and tones"
                : status.OfflineFailures > 0
                    ? $"License server unreachable ({status.OfflineFailures}/30 days)"
                    : null;
            // The watchdog state comes from the injected ChannelManager. masterHost is sent only
            // when the role is "backup" and is null otherwise.
            return Results.Ok(new
            {
                watchdog = mgr.WatchdogState.ToString(),
                ndi = mgr.Ndi.Available,
                ffmpeg = media.Available,
                licensed = status.Valid,
                scripting = status.Scripting,
                licenseWarning,
                role = config.Role,
                controlsLocked = redundancy.ControlsLocked,
                redundancyState = state.ToString(),
                masterHost = config.Role == "backup" ? config.MasterHost : null,
                redundancyBanner = banner,
            });
        }

        internal IResult GetLicense()
        {
            return Results.Ok(license.Status());
        }

        internal IResult ActivateLicense(LicenseActivateRequest req, ClaimsPrincipal user)
        {
            if (string.IsNullOrWhiteSpace(req.Serial))
                return Results.BadRequest(new { error = "serial required" });
            // Activate returns an error string on failure and null on success.
            var err = license.Activate(req.Serial, Actor(user));
            if (err != null)
                return Results.BadRequest(new { error = err });
            // A non-null role means the licence needs a redundancy role change. Activate has
            // already run at this point, so the first request without ConfirmRoleSwitch returns
            // 200 with confirmRequired and the prompt. The confirming request runs Activate again
            // before the switch.
            var role = license.SatisfiableRoleSwitch();
            if (role != null)
            {
                if (!req.ConfirmRoleSwitch)
                {
                    var message = role == "backup"
                        ? "This licence only permits the backup role. Activating it will switch this server into BACKUP redundancy mode: the console locks and standalone/primary operation is disabled. You will then set the master connection on the Redundancy page. Continue?"
                        : $"This licence requires the {role} role. Activating it will switch this server into {role} redundancy mode. Continue?";
                    return Results.Ok(new { confirmRequired = true, role, message, license = license.Status() });
                }
                // If the switch fails the licence stays activated, and the 400 message says so.
                var switchErr = redundancy.SwitchRoleForActivation(role, Actor(user));
                if (switchErr != null)
                    return Results.BadRequest(new { error = "licence activated but the role switch failed: " + switchErr });
            }
            return Results.Ok(license.Status());
        }

        internal IResult StartTrial(LicenseTrialRequest req, ClaimsPrincipal user)
        {
            if (string.IsNullOrWhiteSpace(req.Email))
                return Results.BadRequest(new { error = "email required" });
            var err = license.ActivateTrial(req.Email, Actor(user));
            if (err != null)
                return Results.BadRequest(new { error = err });
            return Results.Ok(license.Status());
        }

        internal IResult DeactivateLicense(ClaimsPrincipal user)
        {
            license.Deactivate(Actor(user));
            return Results.Ok(license.Status());
        }

        internal IResult DownloadBackup(ClaimsPrincipal user)
        {
            // CheckpointToBackup writes the backup file and returns its path. Only the file name
            // goes into the audit details. The download name uses the UTC time in yyyyMMdd-HHmmss
            // form.
            var path = db.CheckpointToBackup();
            audit.Write(0, "CONFIG_BACKUP", "rest", Actor(user), "{\"path\":\"" + Path.GetFileName(path) + "\"}", 0, 0);
            return Results.File(path, "application/octet-stream", $"airlock-backup-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db");
        }

        internal void ScheduleExit()
        {
            var lifetime = app.Lifetime;
            // The work runs fire-and-forget so the caller can return at once. The 500 ms delay
            // gives the HTTP response time to go out before StopApplication begins a graceful
            // shutdown. If the process is still alive 20 seconds later, Environment.Exit(0) ends
            // it.
            _ = Task.Run(async () =>
            {
                await Task.Delay(500);
                lifetime.StopApplication();
                await Task.Delay(TimeSpan.FromSeconds(20));
                Environment.Exit(0);
            });
        }

        internal IResult RestartServer(ClaimsPrincipal user)
        {
            // The audit record is written before shutdown is scheduled, so it exists before the
            // host stops.
            audit.Write(0, "SERVER_RESTART", "rest", Actor(user), "{}", 0, 0);
            ScheduleExit();
            // Returns 202 with a Location of the status endpoint, which a client can poll while
            // the server restarts.
            return Results.Accepted("/api/server/status", new { restarting = true });
        }

        internal IResult CompleteSetup(ClaimsPrincipal user)
        {
            // Only the SetupCompleted flag changes; RearmSetup below sets it back to false through
            // the same read-modify-upsert steps.
            var settings = db.GetSettings();
            settings.SetupCompleted = true;
            db.Settings.Upsert(settings);
            audit.Write(0, "SETUP_COMPLETED", "rest", Actor(user), "{}", 0, 0);
            return Results.Accepted();
        }

        internal IResult RearmSetup(ClaimsPrincipal user)
        {
            var settings = db.GetSettings();
            settings.SetupCompleted = false;
            db.Settings.Upsert(settings);
            audit.Write(0, "SETUP_REARMED", "rest", Actor(user), "{}", 0, 0);
            return Results.Accepted();
        }

        internal IResult FactoryReset(FactoryResetRequest req, ClaimsPrincipal user)
        {
            // The check is exact and case-sensitive, so "reset" is rejected.
            if (req.Confirm != "RESET")
                return Results.BadRequest(new { error = "confirm must be the literal string RESET" });
            // A null list becomes empty. Entries are trimmed, lowercased, stripped of blanks and
            // de-duplicated, so [" Users ", "users", ""] becomes ["users"].
            var categories = (req.Categories ?? new List<string>())
                .Select(c => c.Trim().ToLowerInvariant())
                .Where(c => c.Length > 0)
                .Distinct()
                .ToList();
            // Every category is checked before anything is reset. The first unknown one aborts
            // with 400 and lists the valid names. "everything" is accepted alongside the keys of
            // Db.ResetCategories.
            foreach (var c in categories)
            {
                if (c != "everything" && !Db.ResetCategories.ContainsKey(c))
                    return Results.BadRequest(new { error = "unknown category '" + c + "' — valid: everything, " + string.Join(", ", Db.ResetCategories.Keys) });
            }
            // An empty list is recorded in the audit as "everything", but db.FactoryReset receives
            // the empty list itself.
            var logged = categories.Count != 0 ? categories : new List<string> { "everything" };
            // The order is audit, then reset, then scheduled exit, so the audit write happens
            // before the data changes.
            audit.Write(0, "FACTORY_RESET", "rest", Actor(user), JsonSerializer.Serialize(new { categories = logged }), 0, 0);
            db.FactoryReset(categories);
            ScheduleExit();
            return Results.Accepted("/api/server/status", new { restarting = true });
        }

        internal IResult GetRedundancy()
        {
            // Combines redundancy status, backup grace and the sync client's last error into one
            // response.
            return Results.Ok(new { redundancy = redundancy.Status(), backupGrace = license.BackupGrace(), lastError = syncClient.LastError });
        }

        internal IResult UpdateRedundancy(UpdateRedundancyRequest req, ClaimsPrincipal user)
        {
            // UpdateConfig returns an error string when it rejects the request; otherwise the
            // response carries the updated status.
            var err = redundancy.UpdateConfig(req, Actor(user));
            if (err != null)
                return Results.BadRequest(new { error = err });
            return Results.Ok(redundancy.Status());
        }

        internal IResult RegenerateKey(ClaimsPrincipal user)
        {
            // The newly generated key is returned in the response body.
            var key = redundancy.RegenerateKey(Actor(user));
            return Results.Ok(new { key });
        }

        internal IResult Takeover(ClaimsPrincipal user)
        {
            // A non-null error from Takeover means it was refused, which gives 409. Rejoin below
            // works the same way.
            var err = redundancy.Takeover(Actor(user));
            if (err != null)
                return Results.Conflict(new { error = err });
            return Results.Ok(redundancy.Status());
        }

        internal IResult Rejoin(ClaimsPrincipal user)
        {
            var err = redundancy.Rejoin(Actor(user));
            if (err != null)
                return Results.Conflict(new { error = err });
            return Results.Ok(redundancy.Status());
        }

        internal IResult ListChildren()
        {
            return Results.Ok(syncServer.Children());
        }

        internal IResult ServeSyncMedia(string kind, string id, string file, HttpContext ctx, MediaSyncService media)
        {
            // Sync media is served only while this server's role is "primary" and the request
            // passes ValidateKey. Both failures give the same 403.
            if (redundancy.Role != "primary" || !syncServer.ValidateKey(ctx))
                return Results.StatusCode(403);
            // Resolve returns null when no file matches, which gives 404. GetFullPath makes the
            // result read a physical file relative to the working directory.
            var path = media.Resolve(kind, id, file);
            if (path != null)
                return Results.File(Path.GetFullPath(path), "application/octet-stream");
            return Results.NotFound();
        }

        internal IResult ListTemplates()
        {
            return Results.Ok(db.TriggerTemplates.FindAll());
        }

        internal IResult UpsertTemplate(TriggerTemplateDoc doc, ClaimsPrincipal user)
        {
            // Validation runs before an Id is assigned, so ValidateTemplate may see an empty Id.
            var err = TriggerService.ValidateTemplate(doc);
            if (err != null)
                return Results.BadRequest(new { error = err });
            // A blank Id gets the first 8 hex characters of a new GUID. A supplied Id upserts over
            // any template with that Id.
            if (string.IsNullOrWhiteSpace(doc.Id))
                doc.Id = Guid.NewGuid().ToString("n")[..8];
            db.TriggerTemplates.Upsert(doc);
            audit.Write(0, "TEMPLATE_UPSERT", "rest", Actor(user), "{\"id\":\"" + doc.Id + "\"}", 0, 0);
            bus.Publish("triggerTemplates");
            return Results.Ok(doc);
        }

        internal IResult DeleteTemplate(string id, ClaimsPrincipal user)
        {
            // The audit record and bus event come before the delete, so a missing id is still
            // audited and published before the 404.
            audit.Write(0, "TEMPLATE_DELETE", "rest", Actor(user), "{\"id\":\"" + id + "\"}", 0, 0);
            bus.Publish("triggerTemplates");
            if (!db.TriggerTemplates.Delete(id))
                return Results.NotFound();
            return Results.NoContent();
        }

        internal IResult ListFills()
        {
            return Results.Ok(db.Fills.FindAll());
        }

        internal async Task<IResult> UploadFill(HttpRequest request, MediaTooling media, ClaimsPrincipal user)
        {
            // Only multipart form bodies are read. Only the first file is stored; any others are
            // ignored.
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = "multipart upload expected" });
            var form = await request.ReadFormAsync();
            var file = form.Files.FirstOrDefault();
            if (file == null)
                return Results.BadRequest(new { error = "no file" });
            // Each upload gets its own fills/<8-hex-id> directory under the working directory, so
            // files with the same name do not collide.
            var id = Guid.NewGuid().ToString("n")[..8];
            var dir = Path.Combine("fills", id);
            Directory.CreateDirectory(dir);
            // GetFileName drops any directory part of the client-supplied name, so the file lands
            // inside the new directory.
            var srcPath = Path.Combine(dir, Path.GetFileName(file.FileName));
            await using (var fs = File.Create(srcPath))
                await file.CopyToAsync(fs);
            var doc = new FillDoc
            {
                Id = id,
                Name = form["name"].FirstOrDefault() ?? file.FileName,
                Path = dir,
                SizeBytes = file.Length,
                UploadedBy = Actor(user),
                UploadedAt = DateTime.UtcNow,
            };
            if (await media.ProbeAsync(srcPath) is { } info)
            {
                doc.W = info.Width;
                doc.H = info.Height;
                doc.Fps = info.Fps;
                doc.Frames = info.Frames;
                doc.AudioCh = info.AudioChannels;
                doc.DurationSeconds = info.DurationSeconds;
                doc.SourceCodec = info.VideoCodec;
                doc.FormatHash = $"{info.Width}x{info.Height}@{info.Fps:0.###}";
                doc.Status = "ready";
            }
            else
            {
                doc.Status = "uploaded";
                // The note separates a failed probe (ffmpeg present) from an upload stored
                // unprobed because ffmpeg is absent.
                doc.Note = media.Available ? "probe failed — unsupported or corrupt media" : "ffmpeg not installed — stored unprobed";
            }
            // A preview is only generated for a ready fill when an ffmpeg path is known.
            if (doc.Status == "ready" && media.FfmpegPath != null)
                doc.PreviewStatus = "generating";
            // The document is inserted before the preview task starts, so the task can find it by
            // id.
            db.Fills.Insert(doc);
            if (doc.PreviewStatus == "generating")
                _ = Task.Run(async () =>
                {
                    var ok = await media.GeneratePreviewAsync(srcPath, Path.Combine(dir, "preview.mp4"));
                    var d = db.Fills.FindById(id);
                    if (d != null) { d.PreviewStatus = ok ? "ready" : "failed"; db.Fills.Update(d); bus.Publish("fills"); }
                });
            // The client file name is JSON-escaped; id and status are inserted directly into the
            // details string.
            audit.Write(0, "FILL_UPLOAD", "rest", Actor(user), $"{{\"id\":\"{id}\",\"file\":{JsonSerializer.Serialize(file.FileName)},\"status\":\"{doc.Status}\"}}", 0, 0);
            bus.Publish("fills");
            return Results.Ok(doc);
        }

        internal IResult GetFillPreview(string id)
        {
            var fill = db.Fills.FindById(id);
            if (fill == null)
                return Results.NotFound();
            var preview = Path.Combine(fill.Path, "preview.mp4");
            // A fill with no finished preview, or whose preview file is gone, gives 404 with the
            // current preview status.
            if (fill.PreviewStatus != "ready" || !File.Exists(preview))
                return Results.NotFound(new { error = "no preview for this fill (status: " + fill.PreviewStatus + ")" });
            // Range processing lets players seek within the MP4.
            return Results.File(Path.GetFullPath(preview), "video/mp4", enableRangeProcessing: true);
        }

        internal IResult DeleteFill(string id, ClaimsPrincipal user)
        {
            var fill = db.Fills.FindById(id);
            if (fill == null)
                return Results.NotFound();
            // Deletion is refused while any live channel runtime uses the fill; the names are
            // sorted for the error message.
            var assigned = channels.Channels.Values
                .Where(rt => rt.FillId == id)
                .Select(rt => rt.Name)
                .Order()
                .ToList();
            if (assigned.Count > 0)
                return Results.Conflict(new { error = "fill is assigned to: " + string.Join(", ", assigned), channels = assigned });
            // Fill schedules also block deletion. Their channel names come from
            // ScheduleChannelName, de-duplicated and sorted.
            var scheduled = db.VideoFillSchedules.Find(s => s.FillId == id)
                .Select(ScheduleChannelName)
                .Distinct()
                .Order()
                .ToList();
            if (scheduled.Count > 0)
                return Results.Conflict(new { error = "fill is referenced by fill schedules on: " + string.Join(", ", scheduled), channels = scheduled });
            // Errors while removing the directory are ignored, so the record is still deleted even
            // if files remain on disk.
            try
            {
                if (Directory.Exists(fill.Path))
                    Directory.Delete(fill.Path, true);
            }
            catch { }
            db.Fills.Delete(id);
            audit.Write(0, "FILL_DELETE", "rest", Actor(user), "{\"id\":\"" + id + "\"}", 0, 0);
            bus.Publish("fills");
            return Results.NoContent();
        }

        internal string ScheduleChannelName(VideoFillScheduleDoc s)
        {
            // A schedule whose channel no longer exists is named by its id, e.g. "channel 7".
            return db.Channels.FindById(s.ChannelId)?.Name ?? $"channel {s.ChannelId}";
        }

        internal IResult ListAudioFills()
        {
            return Results.Ok(db.AudioFills.FindAll());
        }

        internal IResult DeleteAudioFill(string id, ClaimsPrincipal user)
        {
            var fill = db.AudioFills.FindById(id);
            if (fill == null)
                return Results.NotFound();
            // Only audio channels are checked for assignment of this fill; a match gives 409.
            if (db.Channels.FindAll().Any(c => c.Kind == ChannelKind.Audio && c.Audio.FillId == id))
                return Results.Conflict(new { error = "fill is assigned to an audio channel" });
            try
            {
                // fill.Path points at a file, so the directory that contains it is removed.
                var dir = Path.GetDirectoryName(fill.Path);
                if (dir != null && Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
            catch { }
            db.AudioFills.Delete(id);
            audit.Write(0, "AUDIO_FILL_DELETE", "rest", Actor(user), "{\"id\":\"" + id + "\"}", 0, 0);
            bus.Publish("audioFills");
            return Results.NoContent();
        }
    }
}
