/*
 * REST handlers for testing and deleting alert groups, and for managing LWRP devices, GPI and GPO
 * pin mappings, manual GPO control, simulated GPI input and snake routing rules. Most handlers
 * that change data follow the same path: validate the request, write to a `db` collection (or go
 * through `lwrpStore`), write an audit entry with the actor's name and a small JSON detail string,
 * then publish a topic name on `bus`. Some then prod a runtime component, so stored config and
 * live behaviour stay in step: `lwrp.Reconcile` after device changes, `gpoDriver.Converge` after
 * adding a GPO mapping, and `snake.Apply` after adding or updating a routing rule. Validation
 * failures return 400 with an `error` field, and missing records return 404.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Airlock.Lwrp;

using Airlock.Control; // These members belong to the one Program that src/Program.cs starts.

internal partial class Program
{
    private sealed partial class Handlers
    {
        /// <summary>
        /// Returns 404 if the group is unknown and 400 if it has no webhook URLs. Otherwise it
        /// sends a test through the mailer, which returns null on success or an error string on
        /// failure. Both outcomes are audited with the group name, every URL and the error, so
        /// failed tests leave a trace as well.
        /// </summary>
        internal async Task<IResult> TestAlertGroupWebhook(string id, AlertMailer mailer, ClaimsPrincipal user)
        {
            var group = db.AlertGroups.FindById(id);
            if (group == null) return Results.NotFound();
            if (!group.AllWebhookUrls().Any())
                return Results.BadRequest(new { error = "group has no webhook URL" });

            var error = await mailer.SendWebhookTestAsync(group);
            // Audit entries not tied to a single channel pass 0 as the first argument; the GPI and
            // GPO handlers below pass a real channel id when they have one.
            audit.Write(0, error == null ? "WEBHOOK_TEST_OK" : "WEBHOOK_TEST_FAILED", "rest", ActorName(user),
                JsonSerializer.Serialize(new { name = group.Name, urls = group.AllWebhookUrls(), error }));
            return error == null ? Results.Ok(new { ok = true }) : Results.BadRequest(new { error = error });
        }

        /// <summary>
        /// Detaches the group from every channel that lists it in either the alert or the alarm
        /// list before deleting it. The audit entry is written before the delete result is known,
        /// so an unknown id is still audited, and then 404 is returned.
        /// </summary>
        internal IResult DeleteAlertGroup(string id, ClaimsPrincipal user)
        {
            // One query matches channels referencing the id in either list, so each affected
            // channel is saved once even when both lists contain it.
            foreach (var doc in db.Channels.Find(c => c.AlertGroupIds.Contains(id) || c.AlarmAlertGroupIds.Contains(id)))
            {
                doc.AlertGroupIds.Remove(id);
                doc.AlarmAlertGroupIds.Remove(id);
                db.Channels.Update(doc);
                // The stored lists are also pushed to the live channel object; the
                // null-conditional skips ids that have no live channel.
                channels.Get(doc.Id)?.SetAlertGroups(doc.AlertGroupIds);
                channels.Get(doc.Id)?.SetAlarmAlertGroups(doc.AlarmAlertGroupIds);
            }
            audit.Write(0, "ALERT_GROUP_DELETE", "rest", ActorName(user), "{\"id\":\"" + id + "\"}");
            if (!db.AlertGroups.Delete(id)) return Results.NotFound();
            bus.Publish("alertGroups");
            // `channels` is published too, because the channel documents were rewritten above.
            bus.Publish("channels");
            return Results.NoContent();
        }

        internal IResult LwrpDeviceStatuses() => Results.Ok(lwrp.Statuses());

        /// <summary>
        /// Checks the stored device first so an unknown id yields 404 rather than whatever
        /// `lwrp.Pins` returns for it.
        /// </summary>
        internal IResult LwrpDevicePins(string id) =>
            db.LwrpDevices.FindById(id) == null ? Results.NotFound() : Results.Ok(lwrp.Pins(id));

        internal IResult AddLwrpDevice(LwrpDeviceRequest req, ClaimsPrincipal user)
        {
            if (string.IsNullOrWhiteSpace(req.Name))
                return Results.BadRequest(new { error = "name required" });
            // Only a literal IP address is accepted here; hostnames fail `TryParse` and are
            // rejected.
            if (!IPAddress.TryParse(req.IpAddress, out _))
                return Results.BadRequest(new { error = "invalid IP address" });
            // Valid TCP port range; for example 0 and 70000 both return 400.
            if (req.Port is < 1 or > 65535)
                return Results.BadRequest(new { error = "invalid port" });

            var device = new LwrpDeviceDoc
            {
                Id = Guid.NewGuid().ToString("n").Substring(0, 8),
                Name = req.Name.Trim(),
                IpAddress = req.IpAddress,
                Port = req.Port,
                Password = string.IsNullOrEmpty(req.Password) ? null : req.Password,
                Enabled = req.Enabled,
            };
            db.LwrpDevices.Insert(device);
            // When requested, the default GPI template is seeded for the new device from every
            // channel id, sorted ascending, so the template sees a stable order.
            if (req.ApplyDefaultTemplate)
                db.LwrpGpiMappings.InsertBulk(LwrpGpiResolver.DefaultTemplate(device.Id,
                    db.Channels.FindAll().Select(c => c.Id).OrderBy(c => c)));

            // The name is JSON-serialized because it is free user text; the id is hex and the
            // endpoint's address has already been parsed as an IP, so both are interpolated raw.
            audit.Write(0, "LWRP_DEVICE_ADD", "rest", ActorName(user),
                $"{{\"id\":\"{device.Id}\",\"name\":{JsonSerializer.Serialize(device.Name)},\"endpoint\":\"{device.IpAddress}:{device.Port}\"}}");
            bus.Publish("lwrpDevices");
            bus.Publish("lwrpGpiMappings");
            // Reconcile runs after the insert so the LWRP layer sees the new device in storage.
            lwrp.Reconcile();
            return Results.Ok(new { id = device.Id });
        }

        /// <summary>
        /// A null `deviceId` lists all GPI mappings; otherwise only that device's mappings are
        /// returned.
        /// </summary>
        internal IResult ListGpiMappings(string? deviceId) =>
            Results.Ok(deviceId == null
                ? db.LwrpGpiMappings.FindAll()
                : db.LwrpGpiMappings.Find(m => m.DeviceId == deviceId));

        /// <summary>
        /// Checks run in a fixed order: device exists, channel exists unless the command is
        /// `runscript`, pin and port in range, script rules, command valid for the channel kind,
        /// then trigger rules. The first failure decides the error text.
        /// </summary>
        internal IResult AddGpiMapping(LwrpGpiMappingRequest req, ClaimsPrincipal user)
        {
            if (db.LwrpDevices.FindById(req.DeviceId) == null)
                return Results.BadRequest(new { error = "unknown device" });

            var isScript = req.Command == "runscript";
            var channel = db.Channels.FindById(req.ChannelId);
            if (!isScript && channel == null)
                return Results.BadRequest(new { error = "unknown channel" });
            // `PinIndex` is zero-based with five pins per port (0–4). The audit detail shows it
            // one-based, so port 3, index 2 is logged as "3.3".
            if (req.PinIndex is < 0 or > 4 || req.Port < 1)
                return Results.BadRequest(new { error = "invalid pin/port" });

            // A `runscript` mapping needs a `scriptId` naming an existing, enabled script, and
            // cannot use the `held` trigger.
            if (isScript)
            {
                if (req.ScriptId is not int scriptId)
                    return Results.BadRequest(new { error = "command 'runscript' requires scriptId" });
                var script = db.Scripts.FindById(scriptId);
                if (script == null)
                    return Results.BadRequest(new { error = $"unknown script {scriptId}" });
                if (!script.Enabled)
                    return Results.BadRequest(new { error = "script '" + script.Name + "' is disabled" });
                if (req.ActiveOn == "held")
                    return Results.BadRequest(new { error = "command 'runscript' does not support trigger 'held'" });
            }

            // With no channel (a `runscript` mapping without one), `isAudio` is false, so the
            // command is checked as if for a video channel.
            var isAudio = channel?.Kind == ChannelKind.Audio;
            if (!LwrpGpiResolver.CommandValidFor(req.Command, isAudio))
                return Results.BadRequest(new { error = $"command '{req.Command}' is not valid for {(isAudio ? "audio" : "video")} channel '{channel.Name}'" });
            if (req.ActiveOn is not ("fallingEdge" or "risingEdge" or "high" or "low" or "held"))
                return Results.BadRequest(new { error = "invalid trigger" });
            // Together with the next check, this makes `coughpost` and `censorpost` usable only
            // with `held`, while other held-capable commands may use any trigger.
            if (req.ActiveOn == "held" && !LwrpGpiResolver.HeldCommands.Contains(req.Command))
                return Results.BadRequest(new { error = "trigger 'held' is only valid for cough/censor/coughpost/censorpost" });
            if (req.Command is "coughpost" or "censorpost" && req.ActiveOn != "held")
                return Results.BadRequest(new { error = "coughpost/censorpost require trigger 'held'" });

            var mapping = new LwrpGpiMappingDoc
            {
                Id = Guid.NewGuid().ToString("n").Substring(0, 8),
                DeviceId = req.DeviceId,
                Port = req.Port,
                PinIndex = req.PinIndex,
                ChannelId = req.ChannelId,
                Command = req.Command,
                TriggerTemplateId = req.TriggerTemplateId,
                ActiveOn = req.ActiveOn,
                Enabled = req.Enabled,
                ScriptId = isScript ? req.ScriptId : null,
            };
            db.LwrpGpiMappings.Insert(mapping);

            // The script id is added to the audit detail only when the mapping carries one.
            var scriptPart = mapping.ScriptId is int sid ? $",\"scriptId\":{sid}" : "";
            audit.Write(req.ChannelId, "LWRP_GPI_MAP_ADD", "rest", ActorName(user),
                $"{{\"id\":\"{mapping.Id}\",\"pin\":\"{mapping.Port}.{mapping.PinIndex + 1}\",\"command\":\"{mapping.Command}\"{scriptPart}}}");
            bus.Publish("lwrpGpiMappings");
            return Results.Ok(new { id = mapping.Id });
        }

        internal IResult DeleteGpiMapping(string id, ClaimsPrincipal user)
        {
            // Auditing and publishing happen only after a successful delete, so an unknown id
            // leaves no audit entry.
            if (!db.LwrpGpiMappings.Delete(id)) return Results.NotFound();
            audit.Write(0, "LWRP_GPI_MAP_DELETE", "rest", ActorName(user), "{\"id\":\"" + id + "\"}");
            bus.Publish("lwrpGpiMappings");
            return Results.NoContent();
        }

        /// <summary>
        /// Reports whether each enabled mapping is currently active. For GPI, the pin level from
        /// `lwrp` is passed with the mapping's trigger to `AssertedAt`. When `ControlPinHigh` gives
        /// no bool, `active` is null rather than false, so "unknown" stays distinct from
        /// "inactive". GPO state comes from the driver.
        /// </summary>
        internal IResult MappingStates() => Results.Ok(new
        {
            gpi = db.LwrpGpiMappings.Find(m => m.Enabled)
                .Select(m => new
                {
                    id = m.Id,
                    active = lwrp.ControlPinHigh(m.DeviceId, m.Port, m.PinIndex) is bool high
                        ? LwrpGpiResolver.AssertedAt(m.ActiveOn, high)
                        : (bool?)null,
                })
                .ToList(),
            gpo = db.LwrpGpoMappings.Find(m => m.Enabled)
                .Select(m => new { id = m.Id, active = gpoDriver.MappingActive(m) })
                .ToList(),
        });

        /// <summary>
        /// A null `deviceId` lists all GPO mappings; otherwise only that device's mappings are
        /// returned.
        /// </summary>
        internal IResult ListGpoMappings(string? deviceId) =>
            Results.Ok(deviceId == null
                ? db.LwrpGpoMappings.FindAll()
                : db.LwrpGpoMappings.Find(m => m.DeviceId == deviceId));

        internal IResult AddGpoMapping(LwrpGpoMappingRequest req, ClaimsPrincipal user)
        {
            if (db.LwrpDevices.FindById(req.DeviceId) == null)
                return Results.BadRequest(new { error = "unknown device" });
            if (req.PinIndex is < 0 or > 4 || req.Port < 1)
                return Results.BadRequest(new { error = "invalid pin/port" });
            if (req.Mode is not ("held" or "pulse"))
                return Results.BadRequest(new { error = "invalid mode" });
            // `PulseMs` must be 10–10000 even in `held` mode, so held mappings still need a value
            // in range.
            if (req.PulseMs is < 10 or > 10000)
                return Results.BadRequest(new { error = "invalid pulseMs" });
            if (req.ActiveLevel is not ("low" or "high") || req.RestingLevel is not ("low" or "high"))
                return Results.BadRequest(new { error = "invalid level" });

            // The source must belong to the driver's level set or event set. Event sources can
            // only pulse, since an event has no level to hold.
            var isLevel = LwrpGpoDriver.LevelSources.Contains(req.Source);
            var isEvent = LwrpGpoDriver.EventSources.Contains(req.Source);
            if (!isLevel && !isEvent)
                return Results.BadRequest(new { error = "unknown source" });
            if (isEvent && req.Mode != "pulse")
                return Results.BadRequest(new { error = "event sources are pulse-only (§6.1)" });

            ChannelDoc? channel = null;
            // `serverAlarm` is the only source exempt from needing a channel. Every other source
            // needs a `ChannelId` that names an existing channel.
            if (req.Source != "serverAlarm")
            {
                channel = req.ChannelId is int channelId ? db.Channels.FindById(channelId) : null;
                if (channel == null)
                    return Results.BadRequest(new { error = "unknown channel" });
            }
            if (LwrpGpoDriver.AudioOnlySources.Contains(req.Source) && channel?.Kind != ChannelKind.Audio)
                return Results.BadRequest(new { error = "source '" + req.Source + "' is only valid for audio channels" });

            var mapping = new LwrpGpoMappingDoc
            {
                Id = Guid.NewGuid().ToString("n").Substring(0, 8),
                DeviceId = req.DeviceId,
                Port = req.Port,
                PinIndex = req.PinIndex,
                Source = req.Source,
                ChannelId = req.ChannelId,
                Mode = req.Mode,
                PulseMs = req.PulseMs,
                ActiveLevel = req.ActiveLevel,
                RestingLevel = req.RestingLevel,
                Enabled = req.Enabled,
            };
            // The store decides whether the mapping may be saved; a refusal comes back as 409 with
            // the store's message.
            if (!lwrpStore.TryUpsertGpoMapping(mapping, out var conflict))
                return Results.Conflict(new { error = conflict });

            // `serverAlarm` mappings may carry no channel id, so the audit falls back to 0.
            audit.Write(req.ChannelId ?? 0, "LWRP_GPO_MAP_ADD", "rest", ActorName(user),
                $"{{\"id\":\"{mapping.Id}\",\"pin\":\"{mapping.Port}.{mapping.PinIndex + 1}\",\"source\":\"{mapping.Source}\",\"mode\":\"{mapping.Mode}\"}}");
            bus.Publish("lwrpGpoMappings");
            // Converge runs after the mapping is stored so the driver can act on it at once.
            gpoDriver.Converge();
            return Results.Ok(new { id = mapping.Id });
        }

        internal IResult DeleteGpoMapping(string id, ClaimsPrincipal user)
        {
            if (!db.LwrpGpoMappings.Delete(id)) return Results.NotFound();
            audit.Write(0, "LWRP_GPO_MAP_DELETE", "rest", ActorName(user), "{\"id\":\"" + id + "\"}");
            bus.Publish("lwrpGpoMappings");
            return Results.NoContent();
        }

        /// <summary>
        /// Sets a GPO pin by hand through the driver, which returns success plus an error message.
        /// </summary>
        internal IResult SetGpo(LwrpGpoSetRequest req, ClaimsPrincipal user)
        {
            if (req.PinIndex is < 0 or > 4 || req.Port < 1)
                return Results.BadRequest(new { error = "invalid pin/port" });
            var (ok, error) = gpoDriver.SetManual(req.DeviceId, req.Port, req.PinIndex, req.High, req.Override, ActorName(user));
            // The HTTP status depends on the driver's wording: messages containing "owned" become
            // 409 and all others 400, so changing that text changes the response code.
            if (!ok)
                return error.Contains("owned")
                    ? Results.Conflict(new { error = error })
                    : Results.BadRequest(new { error = error });
            return Results.Ok(new { ok = true });
        }

        /// <summary>
        /// Reuses the set-request shape, but only device, port and pin are read. Returns 404 when
        /// the driver reports no override held on that pin.
        /// </summary>
        internal IResult ReleaseGpoOverride(LwrpGpoSetRequest req, ClaimsPrincipal user) =>
            gpoDriver.ReleaseOverride(req.DeviceId, req.Port, req.PinIndex, ActorName(user))
                ? Results.Ok(new { ok = true })
                : Results.NotFound(new { error = "no override held" });

        internal IResult GpoOverrides() => Results.Ok(gpoDriver.Overrides());

        /// <summary>
        /// Drives a GPI pin on the device by sending it an LWRP command, so mappings react as they
        /// would to a real input. The device id is not looked up in `db`; an unknown or
        /// disconnected device shows up only as a failed `TrySend`, which returns 400. The audit
        /// entry is written only after a successful send.
        /// </summary>
        internal IResult SimulateGpi(LwrpGpoSetRequest req, ClaimsPrincipal user)
        {
            if (req.PinIndex is < 0 or > 4 || req.Port < 1)
                return Results.BadRequest(new { error = "invalid pin/port" });
            if (!lwrp.TrySend(req.DeviceId, LwrpCommands.SetGpiPin(req.Port, req.PinIndex, req.High)))
                return Results.BadRequest(new { error = "device not connected" });
            audit.Write(0, "LWRP_GPI_SIMULATE", "rest", ActorName(user),
                $"{{\"device\":\"{req.DeviceId}\",\"pin\":\"{req.Port}.{req.PinIndex + 1}\",\"level\":\"{(req.High ? "high" : "low")}\"}}");
            return Results.Ok(new { ok = true });
        }

        internal IResult ListRoutingRules() => Results.Ok(db.LwrpRoutingRules.FindAll());

        internal IResult AddRoutingRule(LwrpRoutingRuleRequest req, ClaimsPrincipal user)
        {
            var rule = new LwrpRoutingRuleDoc
            {
                Id = Guid.NewGuid().ToString("n").Substring(0, 8),
                SourceDeviceId = req.SourceDeviceId,
                DestDeviceId = req.DestDeviceId,
                SourceRangeStart = req.SourceRangeStart,
                DestRangeStart = req.DestRangeStart,
                Count = req.Count,
                Offset = req.Offset,
                AddressMode = req.AddressMode,
                Enabled = req.Enabled,
                ReassertIntervalSec = Math.Max(5, req.ReassertIntervalSec),
            };
            // `snake.Validate` returns null when the rule is acceptable, otherwise an error
            // message. It runs before the insert, so rejected rules are never stored.
            var error = snake.Validate(rule);
            if (error != null) return Results.BadRequest(new { error = error });

            db.LwrpRoutingRules.Insert(rule);
            audit.Write(0, "LWRP_ROUTE_ADD", "rest", ActorName(user),
                $"{{\"id\":\"{rule.Id}\",\"src\":\"{rule.SourceDeviceId}\",\"dst\":\"{rule.DestDeviceId}\",\"count\":{rule.Count},\"offset\":{rule.Offset},\"mode\":\"{rule.AddressMode}\"}}");
            bus.Publish("lwrpRoutingRules");
            // The new rule is applied immediately, and the response carries a warning because
            // snake mode keeps re-asserting GPO bindings.
            snake.Apply(rule);
            return Results.Ok(new
            {
                id = rule.Id,
                warning = "snake mode will continuously re-assert these GPO bindings and override any other routing controller",
            });
        }

        /// <summary>
        /// Overwrites every field of the stored rule from the request, with the same 5-second floor
        /// and the same validation as `AddRoutingRule`, before saving.
        /// </summary>
        internal IResult UpdateRoutingRule(string id, LwrpRoutingRuleRequest req, ClaimsPrincipal user)
        {
            var rule = db.LwrpRoutingRules.FindById(id);
            if (rule == null) return Results.NotFound();

            rule.SourceDeviceId = req.SourceDeviceId;
            rule.DestDeviceId = req.DestDeviceId;
            rule.SourceRangeStart = req.SourceRangeStart;
            rule.DestRangeStart = req.DestRangeStart;
            rule.Count = req.Count;
            rule.Offset = req.Offset;
            rule.AddressMode = req.AddressMode;
            rule.Enabled = req.Enabled;
            rule.ReassertIntervalSec = Math.Max(5, req.ReassertIntervalSec);
            var error = snake.Validate(rule);
            if (error != null) return Results.BadRequest(new { error = error });

            db.LwrpRoutingRules.Update(rule);
            audit.Write(0, "LWRP_ROUTE_UPDATE", "rest", ActorName(user),
                $"{{\"id\":\"{id}\",\"enabled\":{(rule.Enabled ? "true" : "false")}}}");
            bus.Publish("lwrpRoutingRules");
            // Only enabled rules are applied here; saving a disabled rule does not call into
            // `snake`.
            if (rule.Enabled) snake.Apply(rule);
            return Results.Ok(new { id = rule.Id });
        }

        internal IResult DeleteRoutingRule(string id, ClaimsPrincipal user)
        {
            if (!db.LwrpRoutingRules.Delete(id)) return Results.NotFound();
            audit.Write(0, "LWRP_ROUTE_DELETE", "rest", ActorName(user), "{\"id\":\"" + id + "\"}");
            bus.Publish("lwrpRoutingRules");
            return Results.NoContent();
        }

        internal IResult UpdateLwrpDevice(string id, LwrpDeviceRequest req, ClaimsPrincipal user)
        {
            var device = db.LwrpDevices.FindById(id);
            if (device == null) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(req.Name))
                return Results.BadRequest(new { error = "name required" });
            if (!IPAddress.TryParse(req.IpAddress, out _))
                return Results.BadRequest(new { error = "invalid IP address" });
            if (req.Port is < 1 or > 65535)
                return Results.BadRequest(new { error = "invalid port" });

            device.Name = req.Name.Trim();
            device.IpAddress = req.IpAddress;
            device.Port = req.Port;
            // A null password keeps the stored one, an empty string clears it, and any other value
            // replaces it. Add treats null and empty alike, so clients must send "" to remove a
            // password on update.
            if (req.Password != null)
                device.Password = req.Password.Length == 0 ? null : req.Password;
            device.Enabled = req.Enabled;
            db.LwrpDevices.Update(device);

            audit.Write(0, "LWRP_DEVICE_UPDATE", "rest", ActorName(user),
                $"{{\"id\":\"{id}\",\"enabled\":{(device.Enabled ? "true" : "false")}}}");
            bus.Publish("lwrpDevices");
            lwrp.Reconcile();
            return Results.Ok(new { id = device.Id });
        }

        /// <summary>
        /// Existence is checked first so unknown ids get 404. Removal goes through the store's
        /// cascade, and all four device-related topics are published so subscribers refresh every
        /// collection tied to the device before the LWRP layer reconciles.
        /// </summary>
        internal IResult DeleteLwrpDevice(string id, ClaimsPrincipal user)
        {
            if (db.LwrpDevices.FindById(id) == null) return Results.NotFound();
            lwrpStore.DeleteDeviceCascade(id);
            audit.Write(0, "LWRP_DEVICE_DELETE", "rest", ActorName(user), "{\"id\":\"" + id + "\"}");
            bus.Publish("lwrpDevices");
            bus.Publish("lwrpGpiMappings");
            bus.Publish("lwrpGpoMappings");
            bus.Publish("lwrpRoutingRules");
            lwrp.Reconcile();
            return Results.NoContent();
        }
    }
}
