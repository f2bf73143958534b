using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Airlock.AudioDecode;
using Airlock.AudioEncode;
using Airlock.AudioIo;
using Airlock.Decode;
using Airlock.Encode;
using Airlock.Engine;
using Airlock.Scripting;
using LiteDB;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Serilog;
using Swashbuckle.AspNetCore.SwaggerGen;
using Airlock.Control;

internal partial class Program {
    internal static string ActorName(System.Security.Claims.ClaimsPrincipal user) {
        // Unauthenticated requests, or principals with no name, are attributed to "anonymous".
        return user.Identity?.Name ?? "anonymous";
    }

    // Tri-state text for an optional override: null -> "default", true -> "on", false -> "off".
    internal static string TriStateText(System.Nullable<bool> v) {
        if (!v.HasValue) {
            return "default";
        }
        return v.Value ? "on" : "off";
    }

    // RFC 6749 §5.2 error response shape.
    internal static Microsoft.AspNetCore.Http.IResult OAuthError(string error, string description, int status = 400) {
        return Microsoft.AspNetCore.Http.Results.Json(new { error, error_description = description }, statusCode: status);
    }

    // Client credentials may arrive as form fields (client_id/client_secret) or via HTTP Basic
    // auth (RFC 6749 §2.3.1). Returns (clientId, clientSecret); a decodable Basic header wins over
    // the form fields.
    internal static (string, string) ReadClientCredentials(Microsoft.AspNetCore.Http.HttpContext ctx, Microsoft.AspNetCore.Http.IFormCollection form) {
        string header = ctx.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Basic ", System.StringComparison.OrdinalIgnoreCase)) {
            try {
                // Credentials are percent-decoded after the colon split (RFC 6749 §2.3.1), so an
                // encoded ":" inside the id stays in the id. Bad base64 throws FormatException and
                // falls back to the form fields.
                string decoded = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(header.Substring("Basic ".Length).Trim()));
                int colon = decoded.IndexOf(':');
                // A decodable header with no colon is ignored, and the form fields are used
                // instead.
                if (colon >= 0) {
                    // Splitting at the first colon keeps any later colons in the secret, so
                    // "abc:x:y" gives id "abc" and secret "x:y".
                    return (System.Uri.UnescapeDataString(decoded.Substring(0, colon)), System.Uri.UnescapeDataString(decoded.Substring(colon + 1)));
                }
            } catch (System.FormatException) {
                // fall through to form fields
            }
        }
        return (form["client_id"].ToString(), form["client_secret"].ToString());
    }

    // Parses the tri-state "default"|"on"|"off" override (null counts as "default").
    // Returns false for any other text.
    internal static bool TryParseTriState(string v, out System.Nullable<bool> result) {
        switch (v) {
        case "on":
            result = true;
            break;
        case "off":
            result = false;
            break;
        default:
            result = null;
            break;
        }
        // Only null, "default", "on" and "off" are accepted. Any other text, including "ON" or
        // "Default" because the match is case-sensitive, returns false while result is still set
        // to null, so callers must check the return value before using result.
        return v == null || v == "default" || v == "on" || v == "off";
    }

    // The shape returned for an alert group (webhook secret reduced to a flag).
    internal static object AlertGroupView(Airlock.Control.AlertGroupDoc g) {
        // Only the presence of the webhook secret is exposed, never its value. A null WebhookUrl
        // reads as "".
        return new { g.Id, g.Name, g.Emails, g.AlarmCategories, g.NotifyActive, g.NotifyRestored, WebhookUrl = g.WebhookUrl ?? "", g.WebhookUrls, HasWebhookSecret = !string.IsNullOrEmpty(g.WebhookSecret) };
    }

    // Copies the editable fields of a receiver request onto its document (trims text, null-safes the
    // optional strings).
    internal static void ApplyDataReceiverRequest(Airlock.Control.DataReceiverDoc doc, Airlock.Control.DataReceiverRequest req) {
        // Name and Host are trimmed without a null check, so the request must supply both.
        doc.Name = req.Name.Trim();
        doc.Kind = req.Kind;
        doc.Host = req.Host.Trim();
        doc.Port = req.Port;
        doc.Enabled = req.Enabled;
        doc.Framing = req.Framing;
        doc.FileLogging = req.FileLogging;
        // Empty strings are stored as null, so an empty message and an absent message look the
        // same downstream.
        doc.OnConnectMessage = string.IsNullOrEmpty(req.OnConnectMessage) ? null : req.OnConnectMessage;
        doc.KeepAliveMessage = string.IsNullOrEmpty(req.KeepAliveMessage) ? null : req.KeepAliveMessage;
        doc.KeepAliveIntervalSec = req.KeepAliveIntervalSec;
        doc.DecoderId = req.DecoderId;
        // A missing bind address is stored as "" rather than null.
        doc.BindAddress = (req.BindAddress ?? "").Trim();
    }

    // Copies the editable fields of a route request onto its document (sends get fresh ids).
    internal static void ApplyDataRouteRequest(Airlock.Control.DataRouteDoc doc, Airlock.Control.DataRouteRequest req) {
        doc.ReceiverId = req.ReceiverId;
        doc.ChannelId = req.ChannelId;
        doc.PostOffsetMs = req.PostOffsetMs;
        doc.Enabled = req.Enabled;
        // A null Sends list becomes an empty list. Every send gets a new 8-hex-character id on
        // every apply, so a send's id does not carry over between edits of the same route.
        doc.Sends = (req.Sends ?? new System.Collections.Generic.List<Airlock.Control.DataSendRequest>()).Select(s =>
            new Airlock.Control.DataSendDoc(){Id = System.Guid.NewGuid().ToString("n").Substring(0, 8), Kind = s.Kind, Host = s.Host.Trim(), Port = s.Port, ReceiverId = s.ReceiverId, InitMessage = string.IsNullOrEmpty(s.InitMessage) ? null : s.InitMessage, AppendNewline = s.AppendNewline, Enabled = s.Enabled, EncoderId = s.EncoderId, StreamId = s.StreamId}
        ).ToList();
    }

    // The NDI source name offered for Test Pattern: prefers a source carrying the test-pattern
    // suffix that is advertised under this machine's name (bare or domain-qualified), else falls
    // back to the test pattern service's own name.
    internal static string TestPatternSourceName(Airlock.Control.TestPatternService tp, Airlock.Control.ChannelManager mgr) {
        const string suffix = " (Airlock Test Pattern)";
        string machine = System.Environment.MachineName;
        // This lists NDI sources with a 500 wait, so the call can block the request for about that
        // long.
        foreach (string source in mgr.Ndi.ListSources(500u)) {
            if (!source.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            string host = source.Substring(0, source.Length - suffix.Length);
            // Matches "HOST (Airlock Test Pattern)" and "HOST.domain (Airlock Test Pattern)", but
            // not another machine whose name only begins with HOST, because a "." must follow.
            if (host.Equals(machine, System.StringComparison.OrdinalIgnoreCase) || host.StartsWith(machine + ".", System.StringComparison.OrdinalIgnoreCase)) {
                return source;
            }
        }
        return tp.NdiName;
    }

    // The uniform list row for a video encoder; an unseated encoder reads as held.
    internal static Airlock.Control.VideoEncoderRow VideoEncoderRowFor(Airlock.Control.VideoEncoderDoc e, Airlock.Control.EncodeService enc) {
        // A missing Config is replaced with defaults so that rows can be built for documents saved
        // without one. Normalize runs on that instance, which may be the stored Config itself.
        Airlock.Encode.EncodeConfig config = e.Config ?? new Airlock.Encode.EncodeConfig();
        config.Normalize();
        return new Airlock.Control.VideoEncoderRow(e.Id, e.Name, e.Enabled, e.LicenseAssigned, enc.Seated(e.Id), config.SourceKind, config.SourceChannel, config.NdiSourceName, enc.Running(e.Id), !enc.Seated(e.Id), config.Transport, config.Transport == "udp" ? $"udp://{config.UdpHost}:{config.UdpPort}" : $"srt {config.SrtMode} :{config.SrtPort}");
    }

    // The uniform row for an audio (streaming) encoder. Outputs = count of enabled sinks across
    // RTMP/Icecast/HLS/RTP/AES67.
    internal static Airlock.Control.AudioEncoderRow AudioEncoderRowFor(Airlock.Control.AudioEncoderDoc e, Airlock.Control.AudioEncodeService aenc) {
        Airlock.AudioEncode.AudioEncoderConfig config = e.Config ?? new Airlock.AudioEncode.AudioEncoderConfig();
        config.Normalize();
        int outputs = config.Rtmp.Count(o => o.Enabled)
            + config.Icecast.Count(o => o.Enabled)
            + (config.Hls.Enabled ? config.Hls.Outputs.Count(o => o.Enabled) : 0)
            + config.Rtp.Count(o => o.Enabled)
            + config.Aes67.Count(o => o.Enabled);
        bool seated = aenc.Seated(e.Id);
        return new Airlock.Control.AudioEncoderRow(e.Id, e.Name, e.Enabled, e.LicenseAssigned, seated, config.SourceKind, config.SourceChannel, config.NdiSourceName, aenc.Running(e.Id), !seated, outputs, aenc.SourceReceiving(e.Id), aenc.LoudnessFor(e.Id), config.AudioIoId);
    }

    // The uniform row for an audio decoder: codec, listen port and output device, plus seat and
    // run state.
    internal static Airlock.Control.AudioDecoderRow AudioDecoderRowFor(Airlock.Control.AudioDecoderDoc d, Airlock.Control.AudioDecodeService adec) {
        Airlock.AudioDecode.AudioDecoderConfig config = d.Config ?? new Airlock.AudioDecode.AudioDecoderConfig();
        config.Normalize();
        bool seated = adec.Seated(d.Id);
        return new Airlock.Control.AudioDecoderRow(d.Id, d.Name, d.Enabled, d.LicenseAssigned, seated, config.Codec, config.ListenPort, config.SecondaryEnabled, config.Fec, config.DeviceBackend, config.DeviceName, adec.Running(d.Id), !seated, adec.ChildState(d.Id));
    }

    // The uniform row for a video decoder: SRT/UDP transport, NDI output name and audio, plus
    // seat and run state.
    internal static Airlock.Control.VideoDecoderRow VideoDecoderRowFor(Airlock.Control.VideoDecoderDoc d, Airlock.Control.VideoDecodeService vdec) {
        Airlock.Decode.DecodeConfig config = d.Config ?? new Airlock.Decode.DecodeConfig();
        config.Normalize();
        bool seated = vdec.Seated(d.Id);
        return new Airlock.Control.VideoDecoderRow(d.Id, d.Name, d.Enabled, d.LicenseAssigned, seated, config.NdiName, config.Transport, config.SrtMode, config.SrtHost, config.SrtPort, config.UdpAddress, config.UdpPort, config.VideoCodec, config.AudioEnabled, vdec.Running(d.Id), !seated, vdec.ChildState(d.Id));
    }

    // Adds one AES67 connection entry read from a child's status file, skipping it unless the
    // child reports running and the file was updated within the last 5 seconds.
    private static void AddAes67Endpoint(string @file, string id, System.Func<string> nameOf, string direction, bool seated, System.Collections.Generic.List<object> endpoints, System.Text.Json.JsonSerializerOptions statusOptions) {
        Airlock.Aes67.Aes67Status status;
        try {
            status = System.Text.Json.JsonSerializer.Deserialize<Airlock.Aes67.Aes67Status>(System.IO.File.ReadAllText(@file), statusOptions);
        } catch {
            return;
        }
        if (status == null) {
            return;
        }
        // A status file older than 5 seconds means the child has stopped updating it, so a stale
        // "Running" flag is not shown as live. For example, a file last written 7 s ago is
        // skipped.
        if (!status.Running || System.DateTime.UtcNow - status.UpdatedUtc > System.TimeSpan.FromSeconds(5d)) {
            return;
        }
        endpoints.Add(new {
            Id = id,
            Name = nameOf(),
            Direction = direction,
            Seated = seated,
            status.State,
            status.Clock,
            GrandmasterId = status.GrandmasterId ?? "",
            status.PtpDomain,
            status.LastError,
            status.SampleRate,
            status.Channels,
            status.AudioBlocks,
            status.RingFrames,
            status.PipelineRestarts,
            status.BytesServed,
            status.PacketsReceived,
            status.PacketsLost,
            status.PacketsLate,
            status.PacketsDuplicated,
            status.JitterBufferFillPercent
        });
    }

    internal static bool TryParseAudioCommand(string s, out Airlock.Engine.AudioCommandKind kind) {
        // caseinsensitive match (operator may type any case; upstream protocol is case-insensitive).
        kind = Airlock.Engine.AudioCommandKind.Build;
        // ToLowerInvariant throws on a null s, so callers must pass a non-null string.
        switch (s.ToLowerInvariant()) {
        case "build":
            kind = Airlock.Engine.AudioCommandKind.Build;
            return true;
        case "dump":
            kind = Airlock.Engine.AudioCommandKind.Dump;
            return true;
        case "dumpall":
            kind = Airlock.Engine.AudioCommandKind.DumpAll;
            return true;
        case "exit":
            kind = Airlock.Engine.AudioCommandKind.Exit;
            return true;
        case "cough":
            kind = Airlock.Engine.AudioCommandKind.Cough;
            return true;
        case "censor":
            kind = Airlock.Engine.AudioCommandKind.Censor;
            return true;
        case "exitcompress":
            kind = Airlock.Engine.AudioCommandKind.ExitCompress;
            return true;
        case "exitrollout":
            kind = Airlock.Engine.AudioCommandKind.ExitRollout;
            return true;
        case "coughon":
            kind = Airlock.Engine.AudioCommandKind.CoughOn;
            return true;
        case "coughoff":
            kind = Airlock.Engine.AudioCommandKind.CoughOff;
            return true;
        case "censoron":
            kind = Airlock.Engine.AudioCommandKind.CensorOn;
            return true;
        case "censoroff":
            kind = Airlock.Engine.AudioCommandKind.CensorOff;
            return true;
        case "forcecensoroff":
            kind = Airlock.Engine.AudioCommandKind.ForceCensorOff;
            return true;
        case "coughposton":
            kind = Airlock.Engine.AudioCommandKind.CoughPostOn;
            return true;
        case "coughpostoff":
            kind = Airlock.Engine.AudioCommandKind.CoughPostOff;
            return true;
        case "censorposton":
            kind = Airlock.Engine.AudioCommandKind.CensorPostOn;
            return true;
        case "censorpostoff":
            kind = Airlock.Engine.AudioCommandKind.CensorPostOff;
            return true;
        default:
            return false;
        }
    }

    internal static Microsoft.AspNetCore.Http.IResult ScriptSaveResponse(Airlock.Control.ScriptSaveResult r) {
        if (!r.Ok) {
            // Validation failure — echo the diagnostics back to the client as 400.
            return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "validation failed", diagnostics = r.Validation.Diagnostics });
        }
        // On success, the saved document is returned as 200.
        return Microsoft.AspNetCore.Http.Results.Ok(r.Doc);
    }
}
