/*
 * Holds the container factories, options callbacks and minimal-API handlers that the Program
 * startup code plugs into ASP.NET Core. It builds the data-channel endpoint service and the script
 * engine from the service provider, and fills a ScriptHostServices from a bindings object. The
 * script engine gets subscribe callbacks for channel, GPIO, audio, encoder, decoder and
 * data-receiver events, plus GPIO-triggered runs that check the redundancy lock and write an audit
 * entry. The remaining members configure JWT bearer auth, Swagger, role policies, compression and
 * static-file caching, and map requests to services, returning IResult values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using Serilog;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;
using Airlock.AudioIo;
using Airlock.Control.Redundancy;
using Airlock.Engine;
using Airlock.Scripting;

using Airlock.Control; // These members belong to the one Program that src/Program.cs starts.

internal partial class Program
{
    private sealed partial class ScriptHostBindings
    {
        /// <summary>
        /// These fields are assigned in CreateScriptHostServices before any of this object's method
        /// delegates are handed to ScriptHostServices.
        /// </summary>
        public IServiceProvider sp = null!;
        public ChannelManager ch = null!;
        public Db database = null!;
        public EncodeService encode = null!;
        public AudioDelayService audioDelay = null!;
        public AuditService auditSvc = null!;
    }

    /// <summary>
    /// GetRequiredService throws InvalidOperationException if any of these seven services is not
    /// registered, so construction fails at resolution time rather than later.
    /// </summary>
    private static DataChannelEndpointService CreateDataChannelEndpointService(IServiceProvider sp)
    {
        return new DataChannelEndpointService(
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<AudioEncodeService>(),
            sp.GetRequiredService<AudioDecodeService>(),
            sp.GetRequiredService<EncodeService>(),
            sp.GetRequiredService<VideoDecodeService>(),
            sp.GetRequiredService<DataReceiverManager>(),
            sp.GetRequiredService<ILogger>());
    }

    /// <summary>
    /// Returns the container's registered instance instead of building a new one, so callers share
    /// whatever lifetime that registration gives.
    /// </summary>
    private static DataChannelEndpointService ResolveDataChannelEndpointService(IServiceProvider sp)
    {
        return sp.GetRequiredService<DataChannelEndpointService>();
    }

    private static ScriptHostServices CreateScriptHostServices(IServiceProvider sp)
    {
        var bindings = new ScriptHostBindings();
        bindings.sp = sp;
        // bindings.sp must be assigned first because every later field is resolved through it.
        bindings.ch = bindings.sp.GetRequiredService<ChannelManager>();
        bindings.database = bindings.sp.GetRequiredService<Db>();
        bindings.encode = bindings.sp.GetRequiredService<EncodeService>();
        bindings.audioDelay = bindings.sp.GetRequiredService<AudioDelayService>();
        bindings.auditSvc = bindings.sp.GetRequiredService<AuditService>();
        var logHub = bindings.sp.GetRequiredService<ScriptLogHub>();
        // Each delegate is a method group bound to this one bindings instance, so the script host
        // reaches channels, encoders and audio through the fields filled in above.
        return new ScriptHostServices
        {
            Gate = bindings.sp.GetRequiredService<ChannelCommandGate>(),
            GetChannel = bindings.GetChannel,
            ListChannels = bindings.ListChannels,
            SetFreeze = bindings.SetFreeze,
            AudioCommand = bindings.AudioCommand,
            GetAudio = bindings.GetAudio,
            EncoderEnable = bindings.EncoderEnable,
            EncoderDisable = bindings.EncoderDisable,
            EncoderReconfigure = bindings.EncoderReconfigure,
            GetEncoder = bindings.GetEncoder,
            AudioEncoderCue = bindings.AudioEncoderCue,
            Alarms = bindings.Alarms,
            Db = bindings.database,
            Log = bindings.sp.GetRequiredService<ILogger>(),
            Publish = logHub.Publish,
            Bus = bindings.sp.GetRequiredService<ConfigChangeBus>(),
            Audit = bindings.auditSvc,
        };
    }

    /// <summary>
    /// Each lambda passed to the engine takes a handler from the engine and attaches it to one
    /// event source, so the engine decides when subscription happens.
    /// </summary>
    private static ScriptEngineService CreateScriptEngineService(IServiceProvider sp)
    {
        var ch = sp.GetRequiredService<ChannelManager>();
        var gpio = sp.GetRequiredService<GpioService>();
        var audioDelay = sp.GetRequiredService<AudioDelayService>();
        var encode = sp.GetRequiredService<EncodeService>();
        var scriptEngine = new ScriptEngineService(
            sp.GetRequiredService<Db>(),
            sp.GetRequiredService<ScriptHostServices>(),
            sp.GetServices<IScriptEngine>(),
            handler =>
            {
                // Only the channel runtimes in ch.Channels when the engine runs this callback get
                // the handler; this lambda does not reach runtimes added to the dictionary
                // afterwards.
                foreach (var runtime in ch.Channels.Values)
                {
                    runtime.NotificationRaised += handler;
                }
            },
            handler => gpio.InputEdgeObserved += handler,
            handler => audioDelay.StateChanged += (chId, state) => handler(chId, state.ToString()),
            handler => encode.StateChanged += handler,
            handler => sp.GetRequiredService<DataReceiverManager>().DataReceived += handler,
            handler => sp.GetRequiredService<DataReceiverManager>().ClientEvent += handler,
            handler => sp.GetRequiredService<DataRouteManager>().DataDelayed += handler,
            sp.GetRequiredService<ILogger>(),
            handler => gpio.LwrpInputEdgeObserved += handler,
            (source, chId) => sp.GetRequiredService<LwrpGpoDriver>().EvalSource(source, chId),
            handler =>
            {
                foreach (var runtime in ch.Channels.Values)
                {
                    runtime.ScteCue += handler;
                }
            },
            handler =>
            {
                // The same handler goes on both StateChanged and CueFired, so the engine gets
                // audio-encoder state changes and cues through one callback.
                var audioEncode = sp.GetRequiredService<AudioEncodeService>();
                audioEncode.StateChanged += handler;
                audioEncode.CueFired += handler;
            },
            handler => sp.GetRequiredService<AudioDecodeService>().StateChanged += handler,
            handler => sp.GetRequiredService<VideoDecodeService>().StateChanged += handler,
            () => sp.GetRequiredService<LicenseService>().HasFeature("SCRIPTING"));

        gpio.ScriptRunRequested += t =>
        {
            var audit = sp.GetRequiredService<AuditService>();
            // Any LockMode other than its default value refuses the GPIO-triggered run and records
            // only the refusal.
            if (sp.GetRequiredService<RedundancyService>().LockMode != default)
            {
                // Doubled braces in the interpolated string produce literal braces, so ScriptId 7
                // gives the payload {"scriptId":7}.
                audit.Write(0, "SCRIPT_RUN_REFUSED_LOCKED", "gpio", t.Principal, $"{{\"scriptId\":{t.ScriptId}}}", 0, 0);
                return;
            }
            bool ran = scriptEngine.InvokeFromGpioMapping(t.ScriptId, t.DeviceId, t.Port, t.PinIndex, t.Rising);
            // When InvokeFromGpioMapping returns false, the audit action is SCRIPT_RUN_DROPPED
            // instead of SCRIPT_RUN.
            audit.Write(0, ran ? "SCRIPT_RUN" : "SCRIPT_RUN_DROPPED", "gpio", t.Principal, $"{{\"scriptId\":{t.ScriptId}}}", 0, 0);
        };
        return scriptEngine;
    }

    private static ScriptEngineService ResolveScriptEngineService(IServiceProvider sp)
    {
        return sp.GetRequiredService<ScriptEngineService>();
    }

    private static void ConfigureJwtBearer(JwtBearerOptions o, AuthService auth)
    {
        o.TokenValidationParameters = auth.ValidationParameters;
        o.Events = new JwtBearerEvents
        {
            OnMessageReceived = ctx =>
            {
                // A token in the access_token query parameter is taken only for WebSocket, clip,
                // fill and encoder or decoder preview paths, which browsers open without an
                // Authorization header; elsewhere ctx.Token stays unset and the handler falls back
                // to the header.
                var accessToken = ctx.Request.Query["access_token"];
                if (!string.IsNullOrEmpty(accessToken))
                {
                    var path = ctx.HttpContext.Request.Path;
                    // StartsWithSegments matches whole path segments, so /ws/x qualifies but /wsx
                    // does not; for example, /api/video-encoders/3/preview accepts the query token
                    // while /api/video-encoders/3 does not.
                    if (path.StartsWithSegments("/ws")
                        || path.StartsWithSegments("/api/clips")
                        || path.StartsWithSegments("/api/fills")
                        || ((path.StartsWithSegments("/api/video-encoders") || path.StartsWithSegments("/api/video-decoders"))
                            && (path.Value?.EndsWith("/preview") ?? false)))
                    {
                        ctx.Token = accessToken;
                    }
                }
                return Task.CompletedTask;
            }
        };
    }

    private static void ConfigureSwagger(SwaggerGenOptions o)
    {
        o.SwaggerDoc("v1", new OpenApiInfo
        {
            Title = "Airlock REST API",
            Version = "v1",
            Description = "Broadcast delay control plane. Authenticate with a bearer JWT — obtain one via POST /api/auth/login (interactive users) or POST /api/oauth/token (client-credentials for external/machine callers). Endpoints enforce the admin ⊇ operator ⊇ viewer role hierarchy."
        });

        var bearer = new OpenApiSecurityScheme
        {
            Type = SecuritySchemeType.Http,
            Scheme = "bearer",
            BearerFormat = "JWT",
            In = ParameterLocation.Header,
            Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "bearer" }
        };
        o.AddSecurityDefinition("bearer", bearer);

        var oauth2 = new OpenApiSecurityScheme
        {
            Type = SecuritySchemeType.OAuth2,
            Flows = new OpenApiOAuthFlows
            {
                ClientCredentials = new OpenApiOAuthFlow
                {
                    TokenUrl = new Uri("/api/oauth/token", UriKind.Relative)
                }
            },
            Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "oauth2" }
        };
        o.AddSecurityDefinition("oauth2", oauth2);

        o.AddSecurityRequirement(new OpenApiSecurityRequirement
        {
            [bearer] = Array.Empty<string>(),
            [oauth2] = Array.Empty<string>()
        });
        // Only routes whose relative path starts with "api/", in any case, appear in the document.
        o.DocInclusionPredicate((_, api) => api.RelativePath?.StartsWith("api/", StringComparison.OrdinalIgnoreCase) ?? false);
        // When several actions share a path and method, only the first is documented, which keeps
        // generation from failing on the conflict.
        o.ResolveConflictingActions(apis => apis.First());
        // Nested type names such as Outer+Inner become Outer.Inner, and full names keep same-named
        // types in different namespaces from colliding as schema ids.
        o.CustomSchemaIds(t => t.FullName?.Replace("+", "."));
    }

    private static void ViewerPolicy(AuthorizationPolicyBuilder p)
    {
        // Roles are not inherited, so the hierarchy is spelled out: viewer access also admits
        // operator and admin.
        p.RequireAssertion(c => c.User.IsInRole("viewer") || c.User.IsInRole("operator") || c.User.IsInRole("admin"));
    }

    private static void OperatorPolicy(AuthorizationPolicyBuilder p)
    {
        // Operator access admits operator or admin, but not viewer.
        p.RequireAssertion(c => c.User.IsInRole("operator") || c.User.IsInRole("admin"));
    }

    private static void AdminPolicy(AuthorizationPolicyBuilder p)
    {
        p.RequireRole("admin");
    }

    private static void ConfigureResponseCompression(ResponseCompressionOptions o)
    {
        // Brotli is added before gzip, so when a client accepts both with equal preference, Brotli
        // is picked.
        o.Providers.Add<BrotliCompressionProvider>();
        o.Providers.Add<GzipCompressionProvider>();
    }

    private static void ConfigureBrotli(BrotliCompressionProviderOptions o)
    {
        // Fastest trades compression ratio for lower CPU cost per response.
        o.Level = CompressionLevel.Fastest;
    }

    private static void ConfigureGzip(GzipCompressionProviderOptions o)
    {
        o.Level = CompressionLevel.Fastest;
    }

    private static void ApplyStaticFileCacheHeaders(StaticFileResponseContext ctx)
    {
        // Only files under /assets get one-year immutable caching (31536000 seconds is 365 ×
        // 86400); other static files keep the default headers.
        if (ctx.Context.Request.Path.StartsWithSegments("/assets"))
        {
            ctx.Context.Response.Headers.CacheControl = "public,max-age=31536000,immutable";
        }
    }

    private static void ConfigureSwaggerUi(SwaggerUIOptions o)
    {
        o.SwaggerEndpoint("/swagger/v1/swagger.json", "Airlock REST API v1");
        o.DocumentTitle = "Airlock API";
    }

    private static IResult ListNetworkInterfaces()
    {
        // Only IPv4 unicast addresses are kept, and interfaces with none are dropped; up
        // interfaces sort first, then by name, so eth1 (up) comes before eth0 (down).
        var interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Select(n => new
            {
                name = n.Name,
                description = n.Description,
                isUp = n.OperationalStatus == OperationalStatus.Up,
                addresses = n.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .ToList()
            })
            .Where(n => n.addresses.Count > 0)
            .OrderByDescending(n => n.isUp)
            .ThenBy(n => n.name)
            .ToList();
        return Results.Ok(interfaces);
    }

    private static IResult ListNdiSources(ChannelManager mgr)
    {
        return Results.Ok(new { available = mgr.Ndi.Available, sources = mgr.Ndi.ListSources(500) });
    }

    private static IResult GetTestPattern(TestPatternService tp, ChannelManager mgr)
    {
        return Results.Ok(new { enabled = tp.Enabled, source = TestPatternSourceName(tp, mgr) });
    }

    private static IResult SetTestPattern(EnabledRequest req, TestPatternService tp, ChannelManager mgr, ClaimsPrincipal user)
    {
        // On failure the service's error text goes back in a 400 body; on success the state is
        // read back from the service, not echoed from the request.
        var (ok, error) = tp.SetEnabled(req.Enabled, ActorName(user));
        if (!ok)
        {
            return Results.BadRequest(new { error });
        }
        return Results.Ok(new { enabled = tp.Enabled, source = TestPatternSourceName(tp, mgr) });
    }

    private static IResult GetEncoderPreview(int id)
    {
        string path = EncodeService.PreviewPath(id);
        // A missing preview JPEG on disk gives 404 rather than an error.
        if (!File.Exists(path))
        {
            return Results.NotFound();
        }
        return Results.File(path, "image/jpeg");
    }

    private static IResult GetAudioEncoderMeter(int id, AudioEncodeService aenc)
    {
        // A null meter for this id gives 404; otherwise a snapshot of the meter is returned.
        var meter = aenc.MeterFor(id);
        if (meter == null)
        {
            return Results.NotFound();
        }
        return Results.Ok(meter.Snapshot());
    }

    private static IResult GetVideoDecoderPreview(int id)
    {
        string path = VideoDecodeService.PreviewPath(id);
        if (!File.Exists(path))
        {
            return Results.NotFound();
        }
        return Results.File(path, "image/jpeg");
    }

    private static bool IsAudioChannel(ChannelDoc d)
    {
        return d.Kind == ChannelKind.Audio;
    }

    private static int ChannelId(ChannelDoc d)
    {
        return d.Id;
    }

    private static async Task<IResult> ProbeAudioDevicesAsync(AudioDelayService audioDelay)
    {
        // A null name here versus a specific name in ProbeAudioDeviceAsync is the only difference;
        // the service's JSON string is returned as-is with the application/json type, without
        // re-serializing.
        string json = await audioDelay.ProbeAsync(null, CancellationToken.None);
        return Results.Text(json, "application/json");
    }

    private static async Task<IResult> ProbeAudioDeviceAsync(string name, AudioDelayService audioDelay)
    {
        string json = await audioDelay.ProbeAsync(name, CancellationToken.None);
        return Results.Text(json, "application/json");
    }

    private static IResult ListAes67Sources(Aes67DiscoveryService discovery)
    {
        return Results.Ok(new
        {
            lastError = discovery.LastError,
            sources = discovery.Snapshot().Select(s => new
            {
                key = s.Key,
                sessionName = s.Session.SessionName,
                origin = s.Origin,
                address = s.Session.Address,
                port = s.Session.Port,
                encoding = s.Session.Encoding,
                sampleRate = s.Session.SampleRate,
                channels = s.Session.Channels,
                ptimeMs = s.Session.PtimeMs,
                refClock = s.Session.RefClock,
                sdp = s.Sdp,
                firstSeenUtc = s.FirstSeenUtc,
                lastSeenUtc = s.LastSeenUtc
            })
        });
    }

    private static IResult GetLivewireClock(LivewireClockService clock)
    {
        var stats = clock.Stats;
        // Infinity or double.MaxValue becomes null, because System.Text.Json refuses non-finite
        // doubles by default and the sentinel would otherwise show as a huge age.
        double? referenceAgeMs = !double.IsInfinity(stats.ReferenceAgeMs) && stats.ReferenceAgeMs != double.MaxValue
            ? stats.ReferenceAgeMs
            : null;
        return Results.Ok(new
        {
            enabled = clock.Enabled,
            state = stats.State.ToString(),
            master = stats.MasterDescription,
            lastOffsetNanos = stats.LastOffsetNanos,
            rmsResidualNanos = stats.RmsResidualNanos,
            peakResidualNanos = stats.PeakResidualNanos,
            frequencyErrorPpm = stats.FrequencyErrorPpm,
            referencePacketsPerSecond = stats.ReferencePacketsPerSecond,
            acceptedPackets = stats.AcceptedPackets,
            rejectedPackets = stats.RejectedPackets,
            datagramsReceived = stats.DatagramsReceived,
            parseFailures = stats.ParseFailures,
            phaseSteps = stats.PhaseSteps,
            referenceAgeMs,
            windowSamples = stats.WindowSamples
        });
    }

    private static IResult ListScripts(ScriptService scripts)
    {
        return Results.Ok(scripts.List());
    }

    private static IResult GetScript(int id, ScriptService scripts)
    {
        var doc = scripts.Get(id);
        if (doc == null)
        {
            return Results.NotFound();
        }
        return Results.Ok(doc);
    }

    private static IResult GetScriptHistory(int id, ScriptService scripts)
    {
        return Results.Ok(scripts.History(id));
    }

    private static IResult CreateScript(ScriptDoc doc, ScriptService scripts, ClaimsPrincipal user)
    {
        // Zeroing Id discards any id the client put in the body, so creation never targets an
        // existing script by body id.
        doc.Id = 0;
        return ScriptSaveResponse(scripts.Save(doc, ActorName(user)));
    }

    private static IResult UpdateScript(int id, ScriptDoc doc, ScriptService scripts, ClaimsPrincipal user)
    {
        // The route id overrides the body id, and the existence check makes an unknown id return
        // 404 instead of being saved.
        doc.Id = id;
        if (scripts.Get(id) != null)
        {
            return ScriptSaveResponse(scripts.Save(doc, ActorName(user)));
        }
        return Results.NotFound();
    }
}
