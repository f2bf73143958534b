/*
 * Serves a read-only panel display over HTTP and connects the scripting engine's host callbacks to
 * the channel, audio-delay and encoder services. Each panel endpoint reads the PanelDisplayEnabled
 * setting on every request and answers 404 when it is off. The encoders endpoint joins enabled
 * database records with live service status into one JSON snapshot. The two image endpoints return
 * JPEG bytes, or 204 when no image exists. InitScriptHost hands HostBindings a set of lambdas; the
 * enable and disable callbacks save the encoder record, act on the encoder service, write an audit
 * entry and publish a config change, in that order.
 */
using System;
using System.IO;
using System.Linq;
using Airlock.Control;
using Airlock.Engine;
using Airlock.Scripting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

internal partial class Program
{
    private static void MapPanelDisplay(IEndpointRouteBuilder routes, ChannelManager channels, Db db)
    {
        // Minimal API binding injects the four services on each request, while channels and db are
        // captured from MapPanelDisplay. The responses are anonymous objects, so their property
        // names are the JSON field names that panel clients read, and renaming one changes the
        // wire format.
        routes.MapGet("/panel/encoders", (EncodeService vencSvc, AudioEncodeService aencSvc, AudioDecodeService adecSvc, AudioDelayService audioDelaySvc) =>
        {
            if (!db.GetSettings().PanelDisplayEnabled) return Results.NotFound();
            return Results.Ok(new
            {
                encoders = db.Channels.FindAll()
                    .Where(d => d.Kind == ChannelKind.Audio && d.Enabled)
                    .OrderBy(d => d.Id)
                    .Select(d =>
                    {
                        // Status and meters are looked up per audio channel id. When MeterFor
                        // returns null, `?.Read() ?? default` gives a zeroed reading whose Active
                        // is false, so a missing meter does not throw.
                        var s = audioDelaySvc.Status(d.Id);
                        var mi = audioDelaySvc.MeterFor(d.Id, "in")?.Read() ?? default;
                        var mo = audioDelaySvc.MeterFor(d.Id, "out")?.Read() ?? default;
                        // bufferSec converts milliseconds to seconds, so a DepthMs of 2500 becomes
                        // 2.5. The cough and censor flags also count the post phases, which keeps
                        // the indicator on through the tail of each action.
                        return new
                        {
                            encId = d.Id,
                            name = d.Name,
                            running = s.Running,
                            state = s.State.ToString(),
                            bufferSec = s.DepthMs / 1000.0,
                            targetSec = d.TargetDelaySeconds,
                            maxSec = d.MaxDepthSeconds,
                            coughActive = s.CoughActive || s.PostCoughActive,
                            censorActive = s.CensorActive || s.PostCensorActive,
                            alarmActive = s.SilenceActive,
                            meterIn = new { active = mi.Active, db0 = mi.Peak0, db1 = mi.Peak1 },
                            meterOut = new { active = mo.Active, db0 = mo.Peak0, db1 = mo.Peak1 },
                        };
                    }),
                sources = channels.Channels.Values.OrderBy(c => c.Id).Select(rt =>
                {
                    // ActiveCore is read once so that State and Depth below come from the same
                    // core object.
                    var core = rt.ActiveCore;
                    var mi = rt.MeterFor("in")?.Read() ?? default;
                    var mo = rt.MeterFor("out")?.Read() ?? default;
                    var bf = rt.BoundFormat;
                    // Depth is counted in frames, so bufferSec divides it by EffectiveFps; 75
                    // frames at 25 fps gives 3.0. boundVideoFormat is null when no format is
                    // bound, and its fps comes from the rational pair, so 30000/1001 gives about
                    // 29.97.
                    return new
                    {
                        tmpId = rt.Id,
                        name = rt.Name,
                        state = core.State.ToString(),
                        ndiInName = rt.NdiSourceName,
                        ndiName = rt.NdiOutputName,
                        bufferSec = core.Depth / rt.EffectiveFps,
                        maxSec = rt.EffectiveMaxDepthSeconds,
                        boundVideoFormat = bf is null ? null : new { width = bf.Width, height = bf.Height, fps = bf.FpsNum / (double)bf.FpsDen, pixelFormat = bf.PixelFormat, progressive = bf.Progressive },
                        meterIn = new { active = mi.Active, db0 = mi.Peak0, db1 = mi.Peak1 },
                        meterOut = new { active = mo.Active, db0 = mo.Peak0, db1 = mo.Peak1 },
                    };
                }),
                tmpencoders = db.VideoEncoders.FindAll().Where(d => d.Enabled).OrderBy(d => d.Id).Select(d =>
                {
                    var s = vencSvc.Status(d.Id);
                    var c = d.Config;
                    // The configured element string is split so that codec and preset appear as
                    // separate fields.
                    var (codec, preset) = PanelDisplay.ParseEncoderElement(c.VideoEncoderElement);
                    // The fps field checks FpsDen > 0, so a zero denominator reports 0 instead of
                    // dividing by zero.
                    return new
                    {
                        tmpencId = d.Id,
                        name = d.Name,
                        running = s.Running,
                        codec,
                        preset,
                        videoWidth = c.Width,
                        videoHeight = c.Height,
                        fps = c.FpsDen > 0 ? c.FpsNum / (double)c.FpsDen : 0,
                        outputMode = c.Transport,
                        srtMode = c.SrtMode,
                        srtIpAddress = c.SrtHost,
                        srtPort = c.SrtPort,
                        srtSmoothing = c.SrtLatencyMs,
                        restarts = s.Restarts,
                        ringDrops = s.RingDrops,
                        avOffsetMs = s.AvOffsetMs,
                        watermarked = s.Watermarked,
                        audioIntegratedLufs = s.AudioIntegratedLufs,
                    };
                }),
                tmpaudioencoders = db.AudioEncoders.FindAll().Where(d => d.Enabled).OrderBy(d => d.Id).Select(d =>
                {
                    var s = aencSvc.Status(d.Id);
                    // integratedLufs is null when the status has no Loudness value.
                    return new { ampencId = d.Id, name = d.Name, running = s.Running, integratedLufs = s.Loudness?.IntegratedLufs };
                }),
                tmpaudiodecoders = db.AudioDecoders.FindAll().Where(d => d.Enabled).OrderBy(d => d.Id).Select(d =>
                {
                    var s = adecSvc.Status(d.Id);
                    return new { ampdecId = d.Id, name = d.Name, running = s.Running };
                }),
            });
        });

        // The preview path comes from EncodeService.PreviewPath. When no file exists yet, the
        // endpoint returns 204 instead of an error, so a panel can keep polling.
        routes.MapGet("/panel/encoders/{id:int}/preview", ([FromRoute] int id) =>
        {
            if (!db.GetSettings().PanelDisplayEnabled) return Results.NotFound();
            var p = EncodeService.PreviewPath(id);
            if (!File.Exists(p)) return Results.NoContent();
            return Results.File(p, "image/jpeg");
        });

        // Despite the .json route, this endpoint returns a JPEG snapshot from PreviewHub. Only
        // "in" and "out" are valid taps; any other value gets 400.
        routes.MapGet("/panel/channels/{id:int}/meters.json", ([FromRoute] int id, [FromQuery] string tap, PreviewHub preview) =>
        {
            if (!db.GetSettings().PanelDisplayEnabled) return Results.NotFound();
            if (tap is not ("in" or "out")) return Results.BadRequest();
            var jpg = preview.Snapshot(id, tap);
            return jpg is null ? Results.NoContent() : Results.Bytes(jpg, "image/jpeg");
        });
    }

    private static void InitScriptHost(ScriptingEngine scripting, IServiceProvider sp, ChannelManager ch, Db database, AudioDelayService audioDelay, EncodeService encode, AuditService auditSvc)
    {
        // Returns null for an unknown channel id. EncodeEnabled falls back to false when the
        // channel has no database record.
        Airlock.Scripting.ChannelInfo? ChannelInfoFor(int id)
        {
            var rt = ch.Get(id);
            if (rt == null) return null;
            var c = rt.ActiveCore;
            var doc = database.Channels.FindById(id);
            return new Airlock.Scripting.ChannelInfo(id, c.State.ToString(), c.Depth, c.OutputFrameIndex, doc?.EncodeEnabled ?? false);
        }

        // HostBindings takes these callbacks by position, so their order must match its
        // constructor.
        scripting.InitHost(new HostBindings(
            ch.Get,
            ChannelInfoFor,
            () => ch.Channels.Keys.OrderBy(k => k).Select<int, Airlock.Scripting.ChannelInfo?>(ChannelInfoFor).OfType<Airlock.Scripting.ChannelInfo>().ToList(),
            id =>
            {
                var rt = ch.Get(id);
                // A freeze counts as success only when TrySetFreeze returns Accepted. An unknown
                // channel returns false.
                return rt is not null && rt.TrySetFreeze() == FillAssignResult.Accepted;
            },
            (id, kind, principal) => audioDelay.SendCommand(id, kind, "script", principal),
            id =>
            {
                var s = audioDelay.Status(id);
                return new Airlock.Scripting.AudioInfo(id, s.Running, s.State.ToString(), s.DepthMs, s.Alarm);
            },
            (id, principal) =>
            {
                var vd = database.VideoEncoders.FindById(id);
                if (vd == null) return false;
                // The persisted Enabled flag is saved before the service is started, so the stored
                // config and the running state agree when the change is published.
                vd.Enabled = true;
                database.VideoEncoders.Update(vd);
                encode.Enable(id);
                // The doubled braces escape literal braces in the interpolated string, so id 7
                // produces {"encoder":7} as the detail payload.
                auditSvc.Write(0, "ENCODE_ENABLE", "script", principal, $"{{\"encoder\":{id}}}", 0, 0);
                sp.GetRequiredService<Airlock.Control.Redundancy.ConfigChangeBus>().Publish("videoEncoders");
                return true;
            },
            (id, principal) =>
            {
                var vd = database.VideoEncoders.FindById(id);
                if (vd == null) return false;
                vd.Enabled = false;
                database.VideoEncoders.Update(vd);
                // The host callback must return bool synchronously, so the call blocks on
                // DisableAsync until the encoder has stopped.
                encode.DisableAsync(id).GetAwaiter().GetResult();
                auditSvc.Write(0, "ENCODE_DISABLE", "script", principal, $"{{\"encoder\":{id}}}", 0, 0);
                sp.GetRequiredService<Airlock.Control.Redundancy.ConfigChangeBus>().Publish("videoEncoders");
                return true;
            },
            (id, principal) =>
            {
                // Reconfigure leaves the stored record unchanged, so it writes an audit entry but
                // publishes no config change.
                if (database.VideoEncoders.FindById(id) == null) return false;
                encode.ReconfigureAsync(id).GetAwaiter().GetResult();
                auditSvc.Write(0, "ENCODE_RECONFIGURE", "script", principal, $"{{\"encoder\":{id}}}", 0, 0);
                return true;
            },
            id =>
            {
                var s = encode.Status(id);
                // The fourth argument is derived as enabled but not running, and is computed here
                // from the two status flags.
                return new Airlock.Scripting.EncoderInfo(id, s.Enabled, s.Running, s.Enabled && !s.Running, s.AudioIntegratedLufs, s.AvOffsetMs, s.Watermarked);
            },
            (id, action, durationSec, principal) => sp.GetRequiredService<AudioEncodeService>().SendCue(id, action, durationSec, "script", principal).Item1,
            id => ch.Get(id)?.ActiveAlarms ?? Array.Empty<string>()));
    }
}
