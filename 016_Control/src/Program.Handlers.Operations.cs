/*
 * Maps the administrative REST endpoints and implements handler methods for user roles, API
 * clients, panel tokens, statistics resets, alarm acknowledgement, audio meters and per-channel
 * schedules. Most write handlers follow the same order: validate the request, confirm the target
 * exists in the database or through a service, apply the change, then write an audit entry.
 * Configuration changes then publish a topic on the config bus. Failed lookups and validation
 * errors return before anything is written or audited. Statistics resets and alarm commands change
 * runtime state only, so they audit without publishing.
 */
using System.Security.Claims;
using Airlock.Control;
using Airlock.Control.Panel;
using Airlock.Control.Redundancy;
using Microsoft.AspNetCore.Mvc;

internal partial class Program {
  /// <summary>
  /// Every route here requires the "Admin" policy except channel stats, which uses the default
  /// authorization policy.
  /// </summary>
  private static void MapAdminEndpoints(WebApplication app, LicenseService license, ChannelManager channels,
      AuditService audit, Db db, ConfigChangeBus bus) {
    app.MapPut("/api/users/{id}/role", (string id, UserRoleRequest r, ClaimsPrincipal user) => {
      // The role test is an exact, case-sensitive match against three lowercase strings, so
      // "Admin" or " admin" is rejected with 400.
      if (r.Role is not ("admin" or "operator" or "viewer"))
        return Results.BadRequest(new { error = "invalid role" });

      var b = db.Users.FindById(id); if (b == null) return Results.NotFound();
      // Setting RoleOverride to true records that the role was set by hand. The DELETE route below
      // clears only that flag.
      b.Role = r.Role; b.RoleOverride = true; db.Users.Update(b);
      // Channel 0 is passed for actions that belong to no channel. Doubled braces in the
      // interpolated string become literal braces, so id "u1" and role "viewer" give
      // {"id":"u1","role":"viewer"}.
      audit.Write(0, "USER_ROLE_SET", "rest", ActorName(user), $"{{\"id\":\"{id}\",\"role\":\"{r.Role}\"}}");
      // Publishing happens after the database update, so anything that reacts to "users" reads the
      // stored role.
      bus.Publish("users");
      return Results.Ok(new { b.Id, b.Username, b.Role, roleOverride = b.RoleOverride });
    }).RequireAuthorization("Admin");

    // Clearing the override leaves b.Role at its last value; only the flag changes.
    app.MapDelete("/api/users/{id}/role", (string id, ClaimsPrincipal user) => {
      var b = db.Users.FindById(id); if (b == null) return Results.NotFound();
      b.RoleOverride = false; db.Users.Update(b);
      audit.Write(0, "USER_ROLE_MANAGED", "rest", ActorName(user), $"{{\"id\":\"{id}\"}}"); bus.Publish("users");
      return Results.NoContent();
    }).RequireAuthorization("Admin");

    // The listing projects away the secret; among these endpoints the secret is returned only in
    // the create response.
    app.MapGet("/api/apiclients", ([FromServices] ApiClientService clients) => clients.List().Select(a => new {
      a.Id, a.Label, a.Role, a.Enabled, a.CreatedAt, a.LastSeenAt, a.LastIp
    })).RequireAuthorization("Admin");

    app.MapPost("/api/apiclients", (CreateApiClientRequest r, [FromServices] ApiClientService clients, ClaimsPrincipal user) => {
      if (r.Role is not ("admin" or "operator" or "viewer"))
        return Results.BadRequest(new { error = "invalid role" });
      // The label is checked after the role, so a request with both errors reports the role. A
      // whitespace-only label is rejected, and a valid one is trimmed before it is stored.
      if (string.IsNullOrWhiteSpace(r.Label)) return Results.BadRequest(new { error = "label required" });

      var created = clients.Create(r.Label.Trim(), r.Role);
      audit.Write(0, "API_CLIENT_CREATE", "rest", ActorName(user), $"{{\"id\":\"{created.Id}\",\"role\":\"{created.Role}\"}}");
      // The response carries the generated Secret, which the list endpoint never returns.
      return Results.Ok(new { created.Id, created.Secret, created.Label, created.Role });
    }).RequireAuthorization("Admin");

    app.MapPut("/api/apiclients/{id}/enabled", (string id, EnabledRequest r, [FromServices] ApiClientService clients, ClaimsPrincipal user) => {
      // A false result from SetEnabled becomes 404, and nothing is audited.
      if (!clients.SetEnabled(id, r.Enabled)) return Results.NotFound();
      // bool.ToString() yields "True" or "False", so it is lowercased and left unquoted to form a
      // JSON boolean, for example {"id":"c1","enabled":false}.
      audit.Write(0, "API_CLIENT_ENABLED", "rest", ActorName(user), $"{{\"id\":\"{id}\",\"enabled\":{r.Enabled.ToString().ToLowerInvariant()}}}");
      return Results.NoContent();
    }).RequireAuthorization("Admin");

    app.MapDelete("/api/apiclients/{id}", (string id, [FromServices] ApiClientService clients, ClaimsPrincipal user) => {
      if (!clients.Delete(id)) return Results.NotFound();
      audit.Write(0, "API_CLIENT_DELETE", "rest", ActorName(user), $"{{\"id\":\"{id}\"}}");
      return Results.NoContent();
    }).RequireAuthorization("Admin");

    // LastUsed is renamed to LastSeenAt so this listing uses the same field name as the API client
    // listing. The token value itself is left out.
    app.MapGet("/api/paneltokens", ([FromServices] PanelTokenService panelTokens) => panelTokens.List().Select(t => new {
      t.Id, t.Label, t.Enabled, t.CreatedAt, LastSeenAt = t.LastUsed, t.LastChannel, t.LastIp
    })).RequireAuthorization("Admin");

    // Existence is checked in the database rather than in the manager. An unknown id gets 404
    // before ResetStats runs. A successful reset returns 202 and publishes nothing.
    app.MapPost("/api/datareceivers/{id}/stats/reset", (string id, [FromServices] DataReceiverManager receiverMgr, ClaimsPrincipal user) => {
      if (db.DataReceivers.FindById(id) == null) return Results.NotFound();
      receiverMgr.ResetStats(id); audit.Write(0, "STATS_RESET", "rest", ActorName(user), $"{{\"receiver\":\"{id}\"}}");
      return Results.Accepted();
    }).RequireAuthorization("Admin");

    app.MapPost("/api/dataroutes/{id}/stats/reset", (string id, [FromServices] DataRouteManager routeMgr, ClaimsPrincipal user) => {
      if (db.DataRoutes.FindById(id) == null) return Results.NotFound();
      routeMgr.ResetStats(id); audit.Write(0, "STATS_RESET", "rest", ActorName(user), $"{{\"route\":\"{id}\"}}");
      return Results.Accepted();
    }).RequireAuthorization("Admin");

    // Each channel reports counters from its currently active core, passing that core's depth into
    // the snapshot. Any caller who passes the default policy may read these, not just admins.
    app.MapGet("/api/channelstats", () => Results.Ok(channels.Channels.Values.Select(c =>
        new { channel = c.Id,
          stats = c.ActiveCore.Counters.Snapshot(c.ActiveCore.Depth)
        }))).RequireAuthorization();
  }

  private sealed partial class Handlers {
    public IResult CreatePanelToken(CreatePanelTokenRequest r, [FromServices] PanelTokenService panelTokens, ClaimsPrincipal user) {
      if (string.IsNullOrWhiteSpace(r.Label)) return Results.BadRequest(new { error = "label required" });
      // The label is trimmed before creation, and the response is the only place here that returns
      // the token value.
      var created = panelTokens.Create(r.Label.Trim());
      audit.Write(0, "PANEL_TOKEN_CREATE", "rest", ActorName(user), $"{{\"id\":\"{created.Id}\"}}");
      return Results.Ok(new { created.Id, created.Token, created.Label });
    }

    public IResult SetPanelTokenEnabled(string id, EnabledRequest r, [FromServices] PanelTokenService panelTokens, ClaimsPrincipal user) {
      if (!panelTokens.SetEnabled(id, r.Enabled)) return Results.NotFound();
      audit.Write(0, "PANEL_TOKEN_ENABLED", "rest", ActorName(user), $"{{\"id\":\"{id}\",\"enabled\":{r.Enabled.ToString().ToLowerInvariant()}}}");
      return Results.NoContent();
    }

    public IResult DeletePanelToken(string id, [FromServices] PanelTokenService panelTokens, ClaimsPrincipal user) {
      if (!panelTokens.Delete(id)) return Results.NotFound();
      audit.Write(0, "PANEL_TOKEN_DELETE", "rest", ActorName(user), $"{{\"id\":\"{id}\"}}");
      return Results.NoContent();
    }

    /// <summary>
    /// The licensed flag comes from the license service and is reported separately from whether the
    /// panel listener is running. Each connection entry includes its token.
    /// </summary>
    public IResult GetPanelStatus([FromServices] PanelControlService panel) {
      var s = panel.Snapshot();
      return Results.Ok(new {
        licensed = license.HasFeature("PANEL"),
        listening = s.Listening,
        port = s.Port,
        connections = s.Connections.Select(c => new { c.Peer, c.Client, c.ClientVersion, c.ConnectedAt, c.Token })
      });
    }

    public IResult ResetVideoEncoderStats(int id, [FromServices] EncodeService venc, ClaimsPrincipal user) {
      if (db.VideoEncoders.FindById(id) == null) return Results.NotFound();
      // These ids are integers, so the audit JSON writes them unquoted, for example
      // {"videoEncoder":4}.
      venc.ResetStats(id); audit.Write(0, "STATS_RESET", "rest", ActorName(user), $"{{\"videoEncoder\":{id}}}");
      return Results.Accepted();
    }

    public IResult ResetAudioEncoderStats(int id, [FromServices] AudioEncodeService aenc, ClaimsPrincipal user) {
      if (db.AudioEncoders.FindById(id) == null) return Results.NotFound();
      aenc.ResetStats(id); audit.Write(0, "STATS_RESET", "rest", ActorName(user), $"{{\"audioEncoder\":{id}}}");
      return Results.Accepted();
    }

    public IResult ResetAudioDecoderStats(int id, [FromServices] AudioDecodeService adec, ClaimsPrincipal user) {
      if (db.AudioDecoders.FindById(id) == null) return Results.NotFound();
      adec.ResetStats(id); audit.Write(0, "STATS_RESET", "rest", ActorName(user), $"{{\"audioDecoder\":{id}}}");
      return Results.Accepted();
    }

    public IResult ResetVideoDecoderStats(int id, [FromServices] VideoDecodeService vdec, ClaimsPrincipal user) {
      if (db.VideoDecoders.FindById(id) == null) return Results.NotFound();
      vdec.ResetStats(id); audit.Write(0, "STATS_RESET", "rest", ActorName(user), $"{{\"videoDecoder\":{id}}}");
      return Results.Accepted();
    }

    /// <summary>
    /// Acknowledge passes the acting user's name to the overlay, while dismiss below passes only
    /// the alarm and its timestamp.
    /// </summary>
    public IResult AckAlarm(AlarmActionRequest r,
      [FromServices] AlarmSnapshotProvider alarms, [FromServices] AlarmOverlayService overlay, ClaimsPrincipal user) =>
      AlarmCommand(r, alarms, user, (a, since) => overlay.Ack(a, since, ActorName(user)), "ALARM_ACKED");

    public IResult DismissAlarm(AlarmActionRequest r,
      [FromServices] AlarmSnapshotProvider alarms, [FromServices] AlarmOverlayService overlay, ClaimsPrincipal user) =>
      AlarmCommand(r, alarms, user, (a, since) => overlay.Dismiss(a, since), "ALARM_DISMISSED");

    public IResult GetChannelMeter([FromRoute(Name = "n")] int id,
      string? tap,
      [FromServices] AudioDelayService audioDelay) {
        var ch = channels.Get(id);
        // The channel's own meter is tried first, and the audio delay service's meter is used only
        // when the channel is unknown or returns no meter for this tap.
        var meter = ch?.MeterFor(tap) ?? audioDelay.MeterFor(id, tap);
        // With no meter found, the handler probes the "in" tap on the delay service to tell the
        // cases apart. If neither a channel nor an "in" delay meter exists, the id is unknown and
        // the answer is 404. Otherwise the id is valid and the tap was rejected, so the answer is
        // 400; for example, an existing channel 3 with no meter for the requested tap gets 400.
        if (meter is null)
          return ch is null && audioDelay.MeterFor(id, "in") is null
            ? Results.NotFound()
            : Results.BadRequest(new { error = "tap must be 'in' or 'out'" });
        return Results.Ok(meter.Snapshot());
    }

    /// <summary>
    /// An unknown channel yields an empty array with 200, not 404.
    /// </summary>
    public IResult GetChannelAuxMeters([FromRoute(Name = "n")] int id) =>
      Results.Ok(channels.Get(id)?.AuxTrackMeters() ?? []);

    /// <summary>
    /// The three list handlers filter by ChannelId only and never check that the channel exists.
    /// </summary>
    public IResult ListAudioSchedules([FromRoute(Name = "n")] int ch) =>
      Results.Ok(db.AudioFillSchedules.Find(s => s.ChannelId == ch));

    public IResult ListFillSchedules([FromRoute(Name = "n")] int ch) =>
      Results.Ok(db.VideoFillSchedules.Find(s => s.ChannelId == ch));

    public IResult ListCensorSchedules([FromRoute(Name = "n")] int ch) =>
      Results.Ok(db.CensorSchedules.Find(s => s.ChannelId == ch));

    /// <summary>
    /// Audio fill schedules only need the fill to exist. The video variant below also requires the
    /// fill to be ready.
    /// </summary>
    public IResult SaveAudioSchedule([FromRoute(Name = "n")] int ch, AudioFillScheduleDoc req, ClaimsPrincipal user) {
      if (db.AudioFills.FindById(req.FillId) == null)
        return Results.BadRequest(new { error = "unknown fill asset" });
      // Both bounds are inclusive, so 1440 is a valid end-of-day value. Start is not required to
      // be earlier than end.
      if (req.StartMinute is < 0 or > 1440 || req.EndMinute is < 0 or > 1440)
        return Results.BadRequest(new { error = "minutes must be 0..1440" });
      // Only the low seven bits count as days. A mask of 128 masks to 0 and is rejected, while
      // 0b0000001 passes.
      if ((req.DaysMask & 0b1111111) == 0)
        return Results.BadRequest(new { error = "select at least one day" });
      // The route's channel number overwrites whatever ChannelId the body carried.
      req.ChannelId = ch;
      // The "n" format is 32 hex digits without hyphens, so a new id is the first 8 of them. A
      // supplied id is kept, and Upsert then replaces any existing record with that id.
      if (string.IsNullOrEmpty(req.Id)) req.Id = Guid.NewGuid().ToString("n")[..8];
      db.AudioFillSchedules.Upsert(req);
      audit.Write(ch, "AUDIO_SCHEDULE_SET", "rest", ActorName(user),
        $"{{\"id\":\"{req.Id}\",\"fill\":\"{req.FillId}\"}}");
      bus.Publish("audioFillSchedules");
      return Results.Ok(req);
    }

    /// <summary>
    /// The record is found by id alone; ch is used only as the channel of the audit entry.
    /// </summary>
    public IResult DeleteAudioSchedule([FromRoute(Name = "n")] int ch, string id, ClaimsPrincipal user) {
      if (db.AudioFillSchedules.FindById(id) == null) return Results.NotFound();
      db.AudioFillSchedules.Delete(id);
      audit.Write(ch, "AUDIO_SCHEDULE_DELETE", "rest", ActorName(user),
        $"{{\"id\":\"{id}\"}}");
      bus.Publish("audioFillSchedules");
      return Results.NoContent();
    }

    public IResult SaveFillSchedule([FromRoute(Name = "n")] int ch, VideoFillScheduleDoc req, ClaimsPrincipal user) {
      var fill = db.Fills.FindById(req.FillId);
      if (fill == null) return Results.BadRequest(new { error = "unknown fill asset" });
      // A fill that exists but whose Status is anything other than "ready" is refused, so a
      // schedule cannot point at a fill that is still probing or has failed.
      if (fill.Status != "ready")
        return Results.BadRequest(new { error = "fill asset is not ready (still probing or failed)" });
      if (req.StartMinute is < 0 or > 1440 || req.EndMinute is < 0 or > 1440)
        return Results.BadRequest(new { error = "minutes must be 0..1440" });
      if ((req.DaysMask & 0b1111111) == 0)
        return Results.BadRequest(new { error = "select at least one day" });
      req.ChannelId = ch;
      if (string.IsNullOrEmpty(req.Id)) req.Id = Guid.NewGuid().ToString("n")[..8];
      db.VideoFillSchedules.Upsert(req);
      audit.Write(ch, "FILL_SCHEDULE_SET", "rest", ActorName(user),
        $"{{\"id\":\"{req.Id}\",\"fill\":\"{req.FillId}\"}}");
      bus.Publish("videoFillSchedules");
      return Results.Ok(req);
    }

    public IResult DeleteFillSchedule([FromRoute(Name = "n")] int ch, string id, ClaimsPrincipal user) {
      if (db.VideoFillSchedules.FindById(id) == null) return Results.NotFound();
      db.VideoFillSchedules.Delete(id); audit.Write(ch, "FILL_SCHEDULE_DELETE", "rest", ActorName(user),
        $"{{\"id\":\"{id}\"}}");
      bus.Publish("videoFillSchedules");
      return Results.NoContent();
    }

    public IResult SaveCensorSchedule([FromRoute(Name = "n")] int ch, CensorScheduleDoc req, ClaimsPrincipal user) {
      // The censor file id is resolved against the audio fill store, so censor files share that
      // asset table.
      if (db.AudioFills.FindById(req.CensorFileId) == null)
        return Results.BadRequest(new { error = "unknown censor file asset" });
      if (req.StartMinute is < 0 or > 1440 || req.EndMinute is < 0 or > 1440)
        return Results.BadRequest(new { error = "minutes must be 0..1440" });
      if ((req.DaysMask & 0b1111111) == 0)
        return Results.BadRequest(new { error = "select at least one day" });
      req.ChannelId = ch;
      if (string.IsNullOrEmpty(req.Id)) req.Id = Guid.NewGuid().ToString("n")[..8];
      db.CensorSchedules.Upsert(req);
      audit.Write(ch, "CENSOR_SCHEDULE_SET", "rest", ActorName(user),
        $"{{\"id\":\"{req.Id}\",\"censorFile\":\"{req.CensorFileId}\"}}");
      bus.Publish("censorSchedules");
      return Results.Ok(req);
    }

    public IResult DeleteCensorSchedule([FromRoute(Name = "n")] int ch, string id, ClaimsPrincipal user) {
      if (db.CensorSchedules.FindById(id) == null) return Results.NotFound();
      db.CensorSchedules.Delete(id);
      audit.Write(ch, "CENSOR_SCHEDULE_DELETE", "rest", ActorName(user),
        $"{{\"id\":\"{id}\"}}");
      bus.Publish("censorSchedules");
      return Results.NoContent();
    }

    /// <summary>
    /// The matching alarm must agree on channel, channel name and code, and the first match in the
    /// snapshot wins. The apply delegate receives that live alarm and the client's SinceUtc. A
    /// false result means the alarm was raised again after the client loaded it, and is answered
    /// with 409. An audit entry is written only when apply succeeds, under the request's channel.
    /// </summary>
    private IResult AlarmCommand(AlarmActionRequest r, AlarmSnapshotProvider alarms, ClaimsPrincipal user,
        Func<ActiveAlarm, DateTime, bool> apply, string auditAction) {
      var alarm = alarms.Snapshot().FirstOrDefault(a =>
        a.Channel == r.Channel && a.ChannelName == r.ChannelName && a.Code == r.Code);
      if (alarm is null) return Results.NotFound(new { error = "alarm is no longer active" });
      if (!apply(alarm, r.SinceUtc))
        return Results.Conflict(new { error = "alarm re-raised since the page loaded — refresh" });
      audit.Write(r.Channel, auditAction, "rest", ActorName(user), $"{{\"alarm\":\"{r.Code}\"}}");
      return Results.NoContent();
    }
  }
}
