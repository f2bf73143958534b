/*
 * Serves the REST handlers for a video delay channel's aux audio tracks, its audio track policies
 * and its slate, plus a read-only view of the global settings. Each setter loads the channel
 * record, rejects non-video channels, validates the list shape, then checks references against
 * other collections before writing anything. Only after all checks pass does it store the list,
 * write an audit entry, publish "channels" on the bus and restart that channel's runtime. Policies
 * look up aux tracks already stored on the channel, so aux tracks must be saved before policies
 * that use them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using LiteDB;
using Microsoft.AspNetCore.Http;

using Airlock.Control; // These members belong to the one Program that src/Program.cs starts.

internal partial class Program
{
    private sealed partial class ApiEndpoints
    {
        /// <summary>
        /// Returns 404 for an unknown channel and 400 with the first failing check's message. The
        /// stored list is replaced as a whole, never merged.
        /// </summary>
        internal IResult SetAuxTracks(int n, List<AuxAudioTrack> req, ClaimsPrincipal user)
        {
            var doc = db.Channels.FindById(n);
            if (doc is null) return Results.NotFound();
            if (doc.Kind != ChannelKind.Video) return Results.BadRequest(new { error = "aux tracks apply to video delay channels" });
            var bad = AuxAudioTrack.ValidateList(req);
            if (bad is not null) return Results.BadRequest(new { error = bad });
            // Each track sourced from "io" must point to an existing audio IO object that is an
            // input at exactly 48000 Hz, and its channel slice must fit inside it. For example,
            // offset 6 with 2 channels needs 8 and fits an 8-channel input, while offset 7 needs 9
            // and is rejected.
            foreach (var t in req.Where(t => t.Source == "io"))
            {
                var io = db.AudioIo.FindById(t.AudioIoId);
                if (io is null) return Results.BadRequest(new { error = $"track '{t.Name}': unknown audio IO object" });
                if (io.Direction != "input")
                    return Results.BadRequest(new { error = $"track '{t.Name}': '{io.Name}' is not an input" });
                if (io.SampleRate != 48000)
                    return Results.BadRequest(new { error = $"track '{t.Name}': aux tracks require a 48 kHz input ('{io.Name}' is {io.SampleRate} Hz)" });
                if (t.IoChannelOffset + t.Channels > io.Channels)
                    return Results.BadRequest(new { error = $"track '{t.Name}': slice exceeds '{io.Name}' ({io.Channels} ch)" });
            }
            // A track filling from a file must reference an existing audio fill asset. Other fill
            // modes skip this lookup.
            foreach (var t in req.Where(t => t.FillMode == "file"))
            {
                if (db.AudioFills.FindById(t.FillAudioFillId) is null)
                    return Results.BadRequest(new { error = $"track '{t.Name}': unknown audio fill asset" });
            }
            doc.AuxAudioTracks = req;
            db.Channels.Update(doc);
            // The audit detail records only the track names, joined into a JSON-shaped array.
            audit.Write(n, "SET_AUX_TRACKS", "rest", ActorName(user),
                "{\"tracks\":[" + string.Join(',', req.Select(t => $"\"{t.Name}\"")) + "]}");
            bus.Publish("channels");
            // The runtime restart comes after the update and the bus notice, so it runs against
            // the stored list.
            channels.RestartRuntime(n);
            return Results.Accepted();
        }

        /// <summary>
        /// Returns the stored policy list unchanged, with no check of the channel kind.
        /// </summary>
        internal IResult GetAudioPolicies(int n)
        {
            var doc = db.Channels.FindById(n);
            return doc is null ? Results.NotFound() : Results.Ok(doc.AudioTrackPolicies);
        }

        // Set the track policies. Pre-apply validated (shape + referenced track
        // exists at the group's width).
        internal IResult SetAudioPolicies(int n, List<NdiAudioTrackPolicy> req, ClaimsPrincipal user)
        {
            var doc = db.Channels.FindById(n);
            if (doc is null) return Results.NotFound();
            if (doc.Kind != ChannelKind.Video) return Results.BadRequest(new { error = "audio track policies apply to video delay channels" });
            var bad = NdiAudioTrackPolicy.ValidateList(req);
            if (bad is not null) return Results.BadRequest(new { error = bad });
            // A "replaced" group must name an aux track already stored on this channel, compared
            // case-insensitively, with the same channel count as the group. Messages show
            // BaseChannel + 1, so a group at BaseChannel 0 is reported as channel 1.
            foreach (var g in req.Where(g => g.Policy == "replaced"))
            {
                var at = doc.AuxAudioTracks.FirstOrDefault(t => t.Name.Equals(g.SourceTrackName, StringComparison.OrdinalIgnoreCase));
                if (at is null) return Results.BadRequest(new { error = $"group at channel {g.BaseChannel + 1}: no aux track named '{g.SourceTrackName}' — define it under Aux audio first" });
                if (at.Channels != g.Channels) return Results.BadRequest(new { error = $"group at channel {g.BaseChannel + 1}: track '{at.Name}' is {at.Channels} ch but the group is {g.Channels} ch" });
            }
            doc.AudioTrackPolicies = req;
            db.Channels.Update(doc);
            // Each group is logged as its 1-based start, its width and its policy. For example,
            // BaseChannel 2 with 2 channels and "replaced" gives "3+2:replaced".
            audit.Write(n, "SET_AUDIO_TRACK_POLICIES", "rest", ActorName(user),
                "{\"groups\":[" + string.Join(',', req.Select(g => $"\"{g.BaseChannel + 1}+{g.Channels}:{g.Policy}\"")) + "]}");
            bus.Publish("channels");
            channels.RestartRuntime(n);
            return Results.Accepted();
        }

        /// <summary>
        /// Works on the live runtime from the channel manager rather than the database, so a
        /// channel with no runtime gets 404. Only "on" and "off" are accepted.
        /// </summary>
        internal IResult SetSlate(int n, string cmd, ClaimsPrincipal user)
        {
            var rt = channels.Get(n);
            if (rt is null) return Results.NotFound();
            if (cmd != "on" && cmd != "off") return Results.BadRequest(new { error = "unknown command", use = "on|off" });
            // While the channel is locked to a leader, the refusal is audited with the command and
            // the leader's number, and 403 ERR_LOCKED is returned with no change to the slate.
            var leader = locks.LeaderOf(n);
            if (leader is not null)
            {
                audit.Write(n, "CMD_REFUSED_LOCKED", "rest", ActorName(user), $"{{\"command\":\"slate{cmd}\",\"leader\":{leader}}}");
                return Results.Json(new { error = "ERR_LOCKED", detail = $"channel locked to channel {leader}" }, statusCode: 403);
            }
            // The audit entry is written before the runtime state is changed.
            audit.Write(n, cmd == "on" ? "SLATE_ON" : "SLATE_OFF", "rest", ActorName(user), "{}");
            rt.SetSlateActive(cmd == "on");
            return Results.Accepted();
        }

        /// <summary>
        /// Flattens the settings into one JSON object and fills in defaults where values are null,
        /// such as "" for strings, port 161 for SNMP and 636 for LDAP. Secrets are never echoed:
        /// the SMTP password, SNMP write community, LDAP bind password and OIDC client secret
        /// appear only as booleans saying whether they are set. The NDI block pairs the stored
        /// adapters with the applied adapters and a restart-required flag, and includes the
        /// effective XML rendered from these settings.
        /// </summary>
        internal IResult GetSettings()
        {
            var s = db.GetSettings();
            return Results.Ok(new
            {
                maxDelayCapSeconds = s.MaxDelayCapSeconds,
                publicBaseUrl = s.PublicBaseUrl ?? "",
                panelDisplayEnabled = s.PanelDisplayEnabled,
                dataLogDirectory = s.DataLogDirectory ?? "datalogs",
                dataLogRetentionDays = s.DataLogRetentionDays,
                ndi = new
                {
                    adapters = s.NdiAdapters ?? new List<string>(),
                    appliedAdapters = NdiConfig.AppliedAdapters,
                    restartRequired = NdiConfig.RestartRequired(s),
                    sendGroups = s.Ndi?.SendGroups ?? "",
                    recvGroups = s.Ndi?.RecvGroups ?? "",
                    discovery = s.Ndi?.Discovery ?? "",
                    extraIps = s.Ndi?.ExtraIps ?? "",
                    rudpSend = TriStateText(s.Ndi?.RudpSend), rudpRecv = TriStateText(s.Ndi?.RudpRecv),
                    tcpSend = TriStateText(s.Ndi?.TcpSend), tcpRecv = TriStateText(s.Ndi?.TcpRecv),
                    unicastSend = TriStateText(s.Ndi?.UnicastSend), unicastRecv = TriStateText(s.Ndi?.UnicastRecv),
                    multicastSend = TriStateText(s.Ndi?.MulticastSend), multicastRecv = TriStateText(s.Ndi?.MulticastRecv),
                    multicastTtl = s.Ndi?.MulticastSendTtl,
                    multicastSendNetmask = s.Ndi?.MulticastSendNetmask ?? "",
                    multicastSendNetprefix = s.Ndi?.MulticastSendNetprefix ?? "",
                    multicastSubnets = s.Ndi?.MulticastSubnets ?? new List<string>(),
                    advancedJson = s.Ndi?.AdvancedJson ?? "",
                    effectiveXml = NdiConfig.Render(s)
                },
                aes67Ptp = new { enabled = s.Aes67Ptp?.Enabled ?? false, domain = s.Aes67Ptp?.Domain ?? 0, @interface = s.Aes67Ptp?.Interface ?? "" },
                livewireClock = new { enabled = s.LivewireClock?.Enabled ?? false, fast = s.LivewireClock?.Fast ?? false, @interface = s.LivewireClock?.Interface ?? "" },
                smtp = new
                {
                    host = s.Smtp.Host ?? "", port = s.Smtp.Port, security = s.Smtp.Security ?? "starttls",
                    authEnabled = s.Smtp.AuthEnabled, username = s.Smtp.Username ?? "",
                    passwordSet = !string.IsNullOrEmpty(s.Smtp.Password),
                    fromAddress = s.Smtp.FromAddress ?? "", fromName = s.Smtp.FromName ?? "Airlock"
                },
                alarmEmail = new
                {
                    activeHoldoffSeconds = s.AlarmEmail?.ActiveHoldoffSeconds ?? 15,
                    restoredStableSeconds = s.AlarmEmail?.RestoredStableSeconds ?? 30,
                    cooldownSeconds = s.AlarmEmail?.CooldownSeconds ?? 300
                },
                tcp = new { port = s.TcpPort, bindAddress = s.TcpBindAddress ?? "", allowList = s.TcpAllowList ?? Array.Empty<string>() },
                snmp = new { enabled = s.Snmp?.Enabled ?? false, port = s.Snmp?.Port ?? 161, bindAddress = s.Snmp?.BindAddress ?? "", readCommunity = s.Snmp?.ReadCommunity ?? "public", writeCommunitySet = !string.IsNullOrEmpty(s.Snmp?.WriteCommunity) },
                panel = new { enabled = s.PanelEnabled, port = s.PanelPort, bindAddress = s.PanelBindAddress ?? "" },
                ldap = new
                {
                    enabled = s.Ldap?.Enabled ?? false, host = s.Ldap?.Host ?? "", port = s.Ldap?.Port ?? 636, security = s.Ldap?.Security ?? "ssl",
                    bindDn = s.Ldap?.BindDn ?? "", bindPasswordSet = !string.IsNullOrEmpty(s.Ldap?.BindPassword),
                    baseDn = s.Ldap?.BaseDn ?? "", userFilter = s.Ldap?.UserFilter ?? "(sAMAccountName={0})",
                    roleMappings = s.Ldap?.RoleMappings ?? new List<RoleMapping>(), defaultRole = s.Ldap?.DefaultRole ?? ""
                },
                oidc = new
                {
                    enabled = s.Oidc?.Enabled ?? false, authority = s.Oidc?.Authority ?? "",
                    clientId = s.Oidc?.ClientId ?? "", clientSecretSet = !string.IsNullOrEmpty(s.Oidc?.ClientSecret),
                    scopes = s.Oidc?.Scopes ?? "openid profile email",
                    roleClaim = s.Oidc?.RoleClaim ?? "groups",
                    roleMappings = s.Oidc?.RoleMappings ?? new List<RoleMapping>(), defaultRole = s.Oidc?.DefaultRole ?? "",
                    displayName = s.Oidc?.DisplayName ?? "SSO"
                }
            });
        }
    }
}
