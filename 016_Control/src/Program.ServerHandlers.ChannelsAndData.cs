/*
 * REST handlers for data receivers and data routes, channel alert-group placement, recorded clips,
 * channel fill and freeze, channel commands and video encoders. Most write handlers follow the
 * same sequence: validate, change the stored document, write an audit entry, publish a topic name
 * on bus, then call Reconcile on the running receivers or routes so the live set matches what is
 * stored. The Validate methods return null when a request is acceptable and an error result
 * otherwise, so the Add and Update handlers can return that result directly. Fill handlers ask the
 * channel runtime first and persist only when it does not reject, which keeps the stored and
 * running fill choices in step.
 */
using System.Text.Json.Serialization;
using System.Security.Claims;
using LiteDB;
using Serilog;
using Airlock.AudioIo;
using Airlock.Scripting;
using Airlock.Control;
using System.Linq;
using Airlock.Aes67;
using Airlock.Control.Auth;
using Airlock.Control.Redundancy;
using Airlock.Decode;
using Airlock.Encode;
using Airlock.Engine;
using Airlock.Lwrp;
using Airlock.AudioDecode;
using Airlock.AudioEncode;
using Airlock.Streaming;
using Airlock.Interop;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.FileProviders;
using MimeKit;
using Novell.Directory.Ldap;

internal partial class Program
{
    private sealed partial class ServerHandlers
    {
        /// <summary>
        /// Checks run in order and the first failing rule is returned as a 400. For example, kind
        /// "rtpDecoder" with port 0 passes, because the port is only checked for the kinds that are
        /// not decoders.
        /// </summary>
        internal IResult? ValidateDataReceiverRequest(DataReceiverRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { error = "name required" });
            // Kind must be one of five exact, case-sensitive strings; a null kind fails this
            // check.
            if (req.Kind is not "tcpServer" and not "tcpClient" and not "udpServer" and not "rtpDecoder" and not "videoDecoder")
                return Results.BadRequest(new { error = "kind must be tcpServer | tcpClient | udpServer | rtpDecoder | videoDecoder" });
            // Decoder-backed kinds are checked by DecoderId against their decoder store instead of
            // by port.
            if (req.Kind == "rtpDecoder")
            {
                if (db.AudioDecoders.FindById(req.DecoderId) == null)
                    return Results.BadRequest(new { error = "unknown decoder for rtpDecoder receiver" });
            }
            else if (req.Kind == "videoDecoder")
            {
                if (db.VideoDecoders.FindById(req.DecoderId) == null)
                    return Results.BadRequest(new { error = "unknown decoder for videoDecoder receiver" });
            }
            else if (req.Port is < 1 or > 65535)
                return Results.BadRequest(new { error = "invalid port" });
            // The bind address is only checked for the two server kinds, and an empty value is
            // allowed, meaning all adapters.
            if ((req.Kind is "tcpServer" or "udpServer") && !string.IsNullOrEmpty(req.BindAddress)
                && !System.Net.IPAddress.TryParse(req.BindAddress, out _))
                return Results.BadRequest(new { error = "bindAddress must be a local IPv4 address (empty = all adapters)" });
            if (req.Framing is not "raw" and not "lines")
                return Results.BadRequest(new { error = "framing must be raw | lines" });
            // Host is only required for tcpClient; the other kinds are not checked for a host.
            if (req.Kind == "tcpClient" && string.IsNullOrWhiteSpace(req.Host))
                return Results.BadRequest(new { error = "host required for tcpClient" });
            // The keep-alive range applies to every kind: 1 second up to 86400 seconds (one day).
            if (req.KeepAliveIntervalSec is < 1 or > 86400)
                return Results.BadRequest(new { error = "keepAliveIntervalSec must be 1..86400" });
            return null;
        }

        /// <summary>
        /// Returns the statuses reported by the running receivers, not the stored documents.
        /// </summary>
        internal IResult ListDataReceivers() => Results.Ok(receivers.Statuses());

        internal IResult AddDataReceiver(DataReceiverRequest req, ClaimsPrincipal user)
        {
            var bad = ValidateDataReceiverRequest(req);
            if (bad != null) return bad;
            // The id is the first 8 of the 32 hex digits in the GUID's "n" form; no check against
            // existing ids is made here.
            var doc = new DataReceiverDoc { Id = Guid.NewGuid().ToString("n")[..8] };
            ApplyDataReceiverRequest(doc, req);
            db.DataReceivers.Insert(doc);
            // Only the name goes through JsonSerializer, so any quotes in it are escaped; id, kind
            // and port are embedded as they are.
            audit.Write(0, "RECEIVER_ADD", "rest", Actor(user), $"{{\"id\":\"{doc.Id}\",\"name\":{System.Text.Json.JsonSerializer.Serialize(doc.Name)},\"kind\":\"{doc.Kind}\",\"port\":{doc.Port}}}");
            bus.Publish("dataReceivers");
            // Publishing comes before Reconcile, so listeners are told about the change before the
            // running receivers are brought in line with the store.
            receivers.Reconcile();
            return Results.Ok(new { id = doc.Id });
        }

        internal IResult UpdateDataReceiver(string id, DataReceiverRequest req, ClaimsPrincipal user)
        {
            // The lookup comes before validation, so an unknown id gives 404 even when the request
            // body is also invalid.
            var doc = db.DataReceivers.FindById(id);
            if (doc == null) return Results.NotFound();
            var bad = ValidateDataReceiverRequest(req);
            if (bad != null) return bad;
            ApplyDataReceiverRequest(doc, req);
            db.DataReceivers.Update(doc);
            // The update audit records only the id and the resulting enabled flag.
            audit.Write(0, "RECEIVER_UPDATE", "rest", Actor(user), $"{{\"id\":\"{id}\",\"enabled\":{(doc.Enabled ? "true" : "false")}}}");
            bus.Publish("dataReceivers");
            receivers.Reconcile();
            return Results.Ok(new { id = doc.Id });
        }

        /// Delete a receiver, the routes fed by it, and its entries in every route's sends.
        internal IResult DeleteDataReceiver(string id, ClaimsPrincipal user)
        {
            // Delete returns false when no document had this id, and then nothing else is touched.
            if (!db.DataReceivers.Delete(id)) return Results.NotFound();
            // Routes whose input is this receiver are removed entirely.
            db.DataRoutes.DeleteMany(r => r.ReceiverId == id);
            // Routes that only send into this receiver keep their other sends; just the matching
            // "receiver" entries are dropped. The query is collected into a list before the loop
            // writes each route back.
            foreach (var route in db.DataRoutes.FindAll().Where(r => r.Sends.Any(s => s.Kind == "receiver" && s.ReceiverId == id)).ToList())
            {
                route.Sends.RemoveAll(s => s.Kind == "receiver" && s.ReceiverId == id);
                db.DataRoutes.Update(route);
            }
            audit.Write(0, "RECEIVER_DELETE", "rest", Actor(user), $"{{\"id\":\"{id}\"}}");
            bus.Publish("dataReceivers");
            // Both topics are published and both sets are reconciled, because a receiver delete
            // also changes routes.
            bus.Publish("dataRoutes");
            receivers.Reconcile();
            routes.Reconcile();
            return Results.NoContent();
        }

        internal IResult? ValidateDataRouteRequest(DataRouteRequest req)
        {
            // The source receiver must exist; ChannelId is optional but must name an existing
            // channel when given.
            if (db.DataReceivers.FindById(req.ReceiverId) == null) return Results.BadRequest(new { error = "unknown receiver" });
            if (req.ChannelId != null && db.Channels.FindById(req.ChannelId.Value) == null)
                return Results.BadRequest(new { error = "unknown channel" });
            if (req.PostOffsetMs is < 0 or > 30_000)
                return Results.BadRequest(new { error = "postOffsetMs must be 0..30000" });
            // A null Sends list is treated as empty, so a route with no sends is valid.
            foreach (var s in req.Sends ?? [])
            {
                if (s.Kind is not "tcpOut" and not "udpOut" and not "receiver" and not "rtpData")
                    return Results.BadRequest(new { error = "send kind must be tcpOut | udpOut | receiver | rtpData" });
                // rtpData sends need an existing encoder and a stream id that fits in one byte
                // (0..255); host and port are not checked for them.
                if (s.Kind == "rtpData")
                {
                    if (db.AudioEncoders.FindById(s.EncoderId) == null)
                        return Results.BadRequest(new { error = "unknown encoder for rtpData send" });
                    if (s.StreamId is < 0 or > 255)
                        return Results.BadRequest(new { error = "streamId must be 0..255" });
                    continue;
                }
                // A receiver send must target an existing receiver that is not a udpServer, since
                // that kind has no peer to reply to.
                if (s.Kind == "receiver")
                {
                    var sendRx = db.DataReceivers.FindById(s.ReceiverId);
                    if (sendRx == null) return Results.BadRequest(new { error = "unknown send receiver" });
                    if (sendRx.Kind == "udpServer")
                        return Results.BadRequest(new { error = "UDP server receivers cannot send (no peer to reply to)" });
                    continue;
                }
                // The remaining kinds, tcpOut and udpOut, need a non-blank host and a port from 1
                // to 65535.
                if (string.IsNullOrWhiteSpace(s.Host)) return Results.BadRequest(new { error = "send host required" });
                if (s.Port is < 1 or > 65535) return Results.BadRequest(new { error = "invalid send port" });
            }
            return null;
        }

        internal IResult ListDataRoutes() => Results.Ok(routes.Statuses());

        internal IResult AddDataRoute(DataRouteRequest req, ClaimsPrincipal user)
        {
            var bad = ValidateDataRouteRequest(req);
            if (bad != null) return bad;
            var doc = new DataRouteDoc { Id = Guid.NewGuid().ToString("n")[..8] };
            ApplyDataRouteRequest(doc, req);
            db.DataRoutes.Insert(doc);
            // The audit channel is the route's ChannelId, or 0 when there is none, and the JSON
            // channel field is written as null in that case.
            audit.Write(req.ChannelId ?? 0, "ROUTE_ADD", "rest", Actor(user), $"{{\"id\":\"{doc.Id}\",\"receiver\":\"{doc.ReceiverId}\",\"channel\":{(doc.ChannelId is { } c ? c.ToString() : "null")},\"sends\":{doc.Sends.Count}}}");
            bus.Publish("dataRoutes");
            routes.Reconcile();
            return Results.Ok(new { id = doc.Id });
        }

        internal IResult UpdateDataRoute(string id, DataRouteRequest req, ClaimsPrincipal user)
        {
            var doc = db.DataRoutes.FindById(id);
            if (doc == null) return Results.NotFound();
            var bad = ValidateDataRouteRequest(req);
            if (bad != null) return bad;
            ApplyDataRouteRequest(doc, req);
            db.DataRoutes.Update(doc);
            // The update audit is filed under the request's channel (or 0) and records only the id
            // and the enabled flag.
            audit.Write(req.ChannelId ?? 0, "ROUTE_UPDATE", "rest", Actor(user), $"{{\"id\":\"{id}\",\"enabled\":{(doc.Enabled ? "true" : "false")}}}");
            bus.Publish("dataRoutes");
            routes.Reconcile();
            return Results.Ok(new { id = doc.Id });
        }

        internal IResult DeleteDataRoute(string id, ClaimsPrincipal user)
        {
            // Only the route is removed; receivers and other routes are left unchanged.
            if (!db.DataRoutes.Delete(id)) return Results.NotFound();
            audit.Write(0, "ROUTE_DELETE", "rest", Actor(user), $"{{\"id\":\"{id}\"}}");
            bus.Publish("dataRoutes");
            routes.Reconcile();
            return Results.NoContent();
        }
        // ── Alert groups ─────────────────────────────────────────────────────────────
        internal IResult SetChannelAlertGroups(int n, ChannelAlertGroupsRequest req, ClaimsPrincipal user)
        {
            // Both the runtime channel and its stored document must exist, otherwise 404.
            var ch = channels.Get(n);
            var doc = db.Channels.FindById(n);
            if (ch == null || doc == null) return Results.NotFound();
            // Unknown group ids are dropped silently and duplicates are removed, keeping
            // first-seen order. For example, [3, 3, 9] with 9 unknown becomes [3].
            var ids = (req.GroupIds ?? [])
                .Where(id => db.AlertGroups.FindById(id) != null)
                .Distinct().ToList();
            doc.AlertGroupIds = ids;
            db.Channels.Update(doc);
            // The runtime gets the same filtered list that was stored, so the two agree.
            ch.SetAlertGroups(ids);
            audit.Write(n, "SET_ALERT_GROUPS", "rest", Actor(user), $"{{\"groups\":{ids.Count}}}");
            bus.Publish("channels");
            return Results.Accepted();
        }

        /// The alarm-alert group placement, kept apart from the alert group placement above.
        internal IResult SetChannelAlarmAlertGroups(int n, ChannelAlertGroupsRequest req, ClaimsPrincipal user)
        {
            var doc = db.Channels.FindById(n);
            // Only the stored document is required here; the runtime is updated only if it exists.
            if (doc == null) return Results.NotFound();
            var ids = (req.GroupIds ?? [])
                .Where(id => db.AlertGroups.FindById(id) != null)
                .Distinct().ToList();
            doc.AlarmAlertGroupIds = ids;
            db.Channels.Update(doc);
            channels.Get(n)?.SetAlarmAlertGroups(ids);
            audit.Write(n, "SET_ALARM_ALERT_GROUPS", "rest", Actor(user), $"{{\"groups\":{ids.Count}}}");
            bus.Publish("channels");
            return Results.Accepted();
        }

        // ── Clips ────────────────────────────────────────────────────────────────────
        internal IResult ListClips(int? ch)
        {
            // The channel filter is optional; without it every clip is considered.
            var clips = ch.HasValue ? db.Clips.Find(x => x.Channel == ch.Value) : db.Clips.FindAll();
            // Clips are returned newest first by TsUtc, capped at 200.
            return Results.Ok(clips.OrderByDescending(x => x.TsUtc).Take(200));
        }

        internal IResult GetClip(string id)
        {
            var c = db.Clips.FindById(id);
            return c is null ? Results.NotFound() : Results.Ok(c);
        }

        internal IResult GetClipMedia(string id)
        {
            var c = db.Clips.FindById(id);
            if (c is null) return Results.NotFound();
            // Viewable media is expected under the fixed name clip.mp4 in the clip's directory,
            // and the 404 message reports the clip's status.
            var path = Path.Combine(c.Dir, "clip.mp4");
            if (!File.Exists(path)) return Results.NotFound(new { error = "no viewable media for this clip (status: " + c.Status + ")" });
            // Range processing lets players seek and fetch parts of the file.
            return Results.File(Path.GetFullPath(path), "video/mp4", enableRangeProcessing: true);
        }

        /// The clip's audio (clip.wav), served with range support.
        internal IResult GetClipAudio(string id)
        {
            var c = db.Clips.FindById(id);
            if (c is null) return Results.NotFound();
            var path = Path.Combine(c.Dir, "clip.wav");
            if (!File.Exists(path)) return Results.NotFound(new { error = "no audio for this clip (status: " + c.Status + ")" });
            return Results.File(Path.GetFullPath(path), "audio/wav", enableRangeProcessing: true);
        }

        internal IResult DeleteClip(string id, ClaimsPrincipal user)
        {
            var c = db.Clips.FindById(id);
            if (c is null) return Results.NotFound();
            // Only IOException is swallowed, so the record is still removed when the directory
            // delete fails that way; other exceptions propagate.
            try { if (Directory.Exists(c.Dir)) Directory.Delete(c.Dir, true); } catch (IOException) { }
            db.Clips.Delete(id);
            audit.Write(c.Channel, "CLIP_DELETE", "rest", Actor(user), $"{{\"clip\":\"{id}\"}}");
            return Results.NoContent();
        }

        /// <summary>
        /// The runtime decides first, and the stored document changes only if the assignment is not
        /// rejected.
        /// </summary>
        internal IResult SetFill(int n, FillRequest req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            var fill = db.Fills.FindById(req.FillId);
            if (fill is null) return Results.NotFound(new { error = "unknown fill" });
            // Fill assignment may only change in the Live state.
            switch (rt.TryAssignFill(fill))
            {
                // Results not named in this switch fall out of it, and the assignment is saved.
                case FillAssignResult.RejectedNotLive:
                    return Results.Conflict(new { error = "fill change only permitted in Live state (FR-23)" });
                // Both depth-related rejections share the same 400 message.
                case FillAssignResult.ExceedsMaxDepth:
                case FillAssignResult.RejectedDepthLicence:
                    return Results.BadRequest(new { error = "fill length exceeds channel maxDepthSeconds (AIR-3): the delay depth after BUILD equals the fill length" });
            }
            // The freeze flag and NDI name are cleared so that only one kind of fill is recorded;
            // DelayMode is left as it was.
            var doc = db.Channels.FindById(n);
            doc.FillId = req.FillId;
            doc.FreezeFill = false;
            doc.FillNdiSourceName = null; // an internal fill clears any NDI-fill choice
            db.Channels.Update(doc);
            audit.Write(n, "SET_FILL", "rest", Actor(user), $"{{\"fillId\":\"{req.FillId}\"}}");
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult SetFreeze(int n, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            // Fill assignment (incl. freeze) may only change in the Live state.
            if (rt.TrySetFreeze() == FillAssignResult.RejectedNotLive)
                return Results.Conflict(new { error = "fill/freeze change only permitted in Live state (FR-23)" });
            var doc = db.Channels.FindById(n);
            // Freeze clears the fill id and NDI name and forces DelayMode to "toTime".
            doc.FreezeFill = true;
            doc.FillId = null;
            doc.FillNdiSourceName = null;
            doc.DelayMode = "toTime";
            db.Channels.Update(doc);
            audit.Write(n, "SET_FREEZE", "rest", Actor(user), "{}");
            bus.Publish("channels");
            return Results.Accepted();
        }

        /// Take an NDI source as the channel fill.
        internal IResult SetNdiFill(int n, NdiFillRequest req, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            // A null name becomes empty; after trimming it must be 1 to 200 characters.
            var name = req.SourceName?.Trim() ?? "";
            if (name.Length is 0 or > 200) return Results.BadRequest(new { error = "sourceName is required (the exact NDI name, like the channel source)" });
            // Only RejectedNotLive is refused here; no depth results are handled for an NDI fill.
            if (rt.TryAssignNdiFill(name) == FillAssignResult.RejectedNotLive)
                return Results.Conflict(new { error = "fill change only permitted in Live state (FR-23)" });
            var doc = db.Channels.FindById(n);
            doc.FillNdiSourceName = name;
            doc.FillId = null;
            doc.FreezeFill = false;
            // Like freeze, and unlike an internal fill, an NDI fill forces DelayMode to "toTime".
            doc.DelayMode = "toTime";
            db.Channels.Update(doc);
            audit.Write(n, "SET_FILL_NDI", "rest", Actor(user), $"{{\"sourceName\":{System.Text.Json.JsonSerializer.Serialize(name)}}}");
            bus.Publish("channels");
            return Results.Accepted();
        }

        internal IResult SendChannelCommand(int n, CommandKind kind, ClaimsPrincipal user)
        {
            // The gate owns the decision. state is used only for InvalidState and error only for
            // the licence and lock outcomes, and any other outcome returns 202.
            var outcome = commandGate.Enqueue(n, kind, "rest", Actor(user), out var state, out var error);
            return outcome switch
            {
                ChannelCommandGate.Outcome.NotFound => Results.NotFound(),
                ChannelCommandGate.Outcome.InvalidState => Results.Conflict(new { error = "ERR_INVALID_STATE", state = state.ToString() }),
                ChannelCommandGate.Outcome.LicenseDenied => Results.Json(new { error = "ERR_LICENSE", message = error }, statusCode: 403),
                ChannelCommandGate.Outcome.Locked => Results.Json(new { error = "ERR_LOCKED", message = error }, statusCode: 403),
                _ => Results.Accepted()
            };
        }

        /// <summary>
        /// Start maps to Build and Stop maps to Rollout through the same gate.
        /// </summary>
        internal IResult StartChannel(int n, ClaimsPrincipal user)
            => SendChannelCommand(n, CommandKind.Build, user);

        internal IResult StopChannel(int n, ClaimsPrincipal user)
            => SendChannelCommand(n, CommandKind.Rollout, user);

        /// <summary>
        /// Dump needs an explicit Confirm of true; otherwise it returns 400 without reaching the
        /// gate.
        /// </summary>
        internal IResult DumpChannel(int n, DumpRequest req, ClaimsPrincipal user)
            => req.Confirm ? SendChannelCommand(n, CommandKind.Dump, user) : Results.BadRequest(new { error = "dump requires { \"confirm\": true }" });

        /// Re-evaluates double processing on the channel's runtime against the video encoders.
        internal void ReevaluateDoubleProcessing(int channelId)
        {
            // Does nothing when the stored channel is missing; when the runtime is missing, the
            // call is skipped by the null-conditional.
            var ch = db.Channels.FindById(channelId);
            if (ch is null) return;
            var rt = channels.Get(channelId);
            rt?.EvaluateDoubleProcessing(ch, db.VideoEncoders.FindAll());
        }

        // ── Video encoders ───────────────────────────────────────────────────────────

        internal IResult ListVideoEncoders(EncodeService encode)
        {
            // SeatUsage supplies used and limit seats, and both are returned alongside the encoder
            // rows.
            var (used, limit) = encode.SeatUsage();
            return Results.Ok(new { encoderLimit = limit, encodersUsed = used,
                encoders = db.VideoEncoders.FindAll().OrderBy(e => e.Id).Select(e => VideoEncoderRowFor(e, encode)).ToList() });
        }

        internal IResult CreateVideoEncoder(CreateVideoEncoderRequest req, EncodeService encode, ClaimsPrincipal user)
        {
            var name = (req.Name ?? "").Trim();
            // The name is trimmed and must then be 1 to 40 characters; a null name counts as
            // empty.
            if (name.Length is 0 or > 40) return Results.BadRequest(new { error = "name must be 1–40 characters" });
            var doc = new VideoEncoderDoc { Name = name, Config = new EncodeConfig() };
            // doc.Id is read after Insert for the audit entry and the response row.
            db.VideoEncoders.Insert(doc);
            audit.Write(0, "ENCODE_CREATED", "rest", Actor(user), $$"""{"encoder":{{doc.Id}},"name":"{{name}}"}""");
            bus.Publish("videoEncoders");
            return Results.Ok(VideoEncoderRowFor(doc, encode));
        }

        /// <summary>
        /// Returns 404 when there is no stored encoder; otherwise it returns the encode service's
        /// status for that id, not the stored document.
        /// </summary>
        internal IResult GetVideoEncoder(int id, EncodeService encode)
            => db.VideoEncoders.FindById(id) is null ? Results.NotFound() : Results.Ok(encode.Status(id));
    }
}
