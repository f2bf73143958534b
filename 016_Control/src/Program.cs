using Airlock.Control;
using Airlock.Control.Redundancy;
using Airlock.Control.Panel;
using Airlock.AudioEncode;
using Airlock.AudioDecode;
using Airlock.AudioIo;
using Airlock.Encode;
using Airlock.Decode;
using Airlock.Engine;
using System.Security.Claims;
using Concentus;
using Airlock.Lwrp;
using Airlock.Scripting;
using Airlock.Scripting.Lua;
using Airlock.Scripting.Js;
using Airlock.Scripting.CSharp;
using System.IO.Compression;
using Airlock.Streaming;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Hosting.WindowsServices;

// Runs three ways: plain console, inside a Docker container, or as an OS
// service — Windows Service or systemd, both via the same host.

WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
});

// Service data dir. Explicit DataDir config (appsettings/env) wins;
// else a running Windows Service uses %ProgramData%\Airlock; else the working
// directory (unchanged for console + Linux container runs).
string dataDir = builder.Configuration["DataDir"]
    ?? (WindowsServiceHelpers.IsWindowsService()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Airlock")
        : Directory.GetCurrentDirectory());
Directory.CreateDirectory(dataDir);
builder.Configuration["DataDir"] = dataDir;

Log.Logger = new LoggerConfiguration()
    .Enrich.FromLogContext()
    .WriteTo.Console(new CompactJsonFormatter())
    // Belt-and-braces for services/systemd without journal wiring: rolling file
    // under the data dir.
    .WriteTo.File(new CompactJsonFormatter(), Path.Combine(dataDir, "logs", "airlock-.json"),
        rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 1 << 30,
        retainedFileCountLimit: 31)
    .CreateLogger();
builder.Host.UseSerilog();   // structured access to loss/info events; console no longer swallows them
builder.Host.UseWindowsService(); // no-op on Linux
builder.Host.UseSystemd();        // no-op when not under systemd; pairs with WatchdogSec

builder.Services.AddSingleton<Serilog.ILogger>(Log.Logger);
builder.Services.AddSingleton<NdiService>();
builder.Services.AddSingleton<TestPatternService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<TestPatternService>());
builder.Services.AddSingleton<DelayWatermarkService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<DelayWatermarkService>());
builder.Services.AddSingleton<AudioStreamHub>();
builder.Services.AddSingleton<PreviewHub>();
builder.Services.AddSingleton<MediaTooling>();

string dbPath = builder.Configuration["Db:Path"] ?? Path.Combine(dataDir, "airlock.db");
var startupDb = new Db(dbPath);
// Honor the NDI machine name before any NDI runtime raw callback is registered.
// Host-side callbacks (source discovery, connect failures) can fire during
// service construction and otherwise initialise ndi_lib with the machine's
// default identity.
NdiConfig.Apply(startupDb.GetSettings(), Log.Logger);
builder.Services.AddSingleton(startupDb);
builder.Services.AddSingleton<AuditService>();

// Auth: LDAP client + auth service + JWT bearer.
builder.Services.AddSingleton<ILdapClient, LdapClient>();
builder.Services.AddSingleton<AuthService>();
builder.Services.AddSingleton<ApiClientService>();  // machine credentials
builder.Services.AddSingleton<OidcService>();       // OIDC Add-on
builder.Services.AddSingleton<TriggerService>();    // ad-hoc triggers
builder.Services.AddSingleton(static sp =>
{
    var registry = new AudioIoRegistry(sp.GetRequiredService<Serilog.ILogger>());
    // "aes67" inputs: the hub opens one by its id; an rx child receives the input's SDP stream.
    registry.Hub.RegisterBackend("aes67", (_, id, _, channels) => new Aes67RxCaptureDevice(
        sp.GetRequiredService<Db>().AudioIo.FindById(id) ?? throw new InvalidOperationException($"audio IO object '{id}' not found"),
        channels, sp.GetRequiredService<Serilog.ILogger>()));
    return registry;
});
builder.Services.AddSingleton<LivewireClockService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<LivewireClockService>());
builder.Services.AddSingleton<Aes67DiscoveryService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<Aes67DiscoveryService>());
builder.Services.AddSingleton<ChannelManager>();
builder.Services.AddSingleton(static sp => new ChannelCommandGate(
    sp.GetRequiredService<ChannelManager>(),
    sp.GetRequiredService<AudioDelayService>()));

builder.Services.AddSingleton<ChannelLockService>();
builder.Services.AddSingleton<GpioService>();

// LWRP
builder.Services.AddSingleton<LwrpStore>();
builder.Services.AddSingleton<LwrpDeviceManager>();
builder.Services.AddSingleton(static sp => CreateLwrpGpoDriver(sp));
// Dedicated, non-blocking delay/relay GPO worker. Startup order matters:
// start GPO output first, command core later, relay worker last.
builder.Services.AddSingleton(static sp => CreateGpioDelayRelay(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<GpioDelayRelay>());
builder.Services.AddSingleton(static sp => CreateLwrpSnakeEngine(sp));

// Start the command core only after GPO output + audio core are registered
// as running. Snake may refer to any channel before its first clip has loaded.
builder.Services.AddHostedService(static sp => sp.GetRequiredService<ChannelManager>());
builder.Services.AddSingleton(static sp => CreateVideoFillScheduleService(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<VideoFillScheduleService>());
builder.Services.AddHostedService(static sp => sp.GetRequiredService<GpioService>());
builder.Services.AddHostedService(static sp => WireLwrpGpoDriver(sp));
builder.Services.AddHostedService(static sp => WireLwrpSnakeEngine(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<LwrpDeviceManager>());

// User-defined data receivers + routing.
builder.Services.AddSingleton<DataReceiverLogHub>();
builder.Services.AddSingleton<DataReceiverManager>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<DataReceiverManager>());
builder.Services.AddSingleton(static sp => CreateDataRouteManager(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<DataRouteManager>());

// TCP control server sits on the command core; its listener/socket service isolation
// is still a scalability follow-up.
builder.Services.AddHostedService<TcpControlService>();

// Minimal panel auth/profile + control service.
builder.Services.AddSingleton(static sp => CreatePanelTokenService(sp));
builder.Services.AddSingleton(static sp => CreatePanelControlService(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<PanelControlService>());

// Audit retention (prune old users/passwords/devices/receivers/alert targets per setting).
builder.Services.AddHostedService<AuditRetentionService>();

// E-mail notifications.
builder.Services.AddSingleton<AlertMailer>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<AlertMailer>());

// Console alarms. One neutral active-alarm evaluator/history service is
// shared by automatic route alarms and protocol-native SNMP alarms.
builder.Services.AddSingleton(static sp => CreateAlarmNotifier(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<AlarmNotifier>());
builder.Services.AddSingleton(static sp => CreateAlarmSnapshotProvider(sp));
builder.Services.AddSingleton<AlarmOverlayService>();
builder.Services.AddSingleton(static sp => CreateSnmpAgentService(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<SnmpAgentService>());
builder.Services.AddSingleton<SctePolicyAlarmEvaluator>();
builder.Services.AddSingleton<SyncSettingsService>();

// Read-only telemetry: per-second encoder deltas fanned out over a
// WebSocket for the web UI (mirrors PreviewHub's ticker/fan-out shape).
builder.Services.AddSingleton<TelemetryHub>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<TelemetryHub>());

// C20a TLL / licensing.
builder.Services.AddSingleton<ITllClient, TllClient>();
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<LicenseService>());
builder.Services.AddHostedService<DockerLicenseService>(); // #22: idempotent --license auto-claim
// 30-minute runtime cap while unlicenced — still running when C20 demos stopped (#23).
builder.Services.AddSingleton(static sp => CreateUnlicensedRuntimeLimiter(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<UnlicensedRuntimeLimiter>());

// C21k redundancy: config-change pub-sub, hot-standby sync (primary server + standby client).
builder.Services.AddSingleton<ConfigChangeBus>();
builder.Services.AddSingleton(static sp => CreateSyncApplier(sp));
builder.Services.AddSingleton<MediaSyncService>();
builder.Services.AddSingleton<SyncServer>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<SyncServer>());
builder.Services.AddSingleton<SyncClient>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<SyncClient>());
builder.Services.AddSingleton(static sp => CreateRedundancyService(sp));

// C5 + C20e: delay config + encode workers + redundancy/licence monitors.
builder.Services.AddSingleton<AudioDelayService>();
builder.Services.AddSingleton<EncodeService>();
builder.Services.AddSingleton<AudioEncodeService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<EncodeService>());
builder.Services.AddHostedService(static sp => sp.GetRequiredService<AudioDelayService>());
builder.Services.AddHostedService(static sp => sp.GetRequiredService<AudioEncodeService>());

builder.Services.AddSingleton<AudioDecodeService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<AudioDecodeService>());

// Decode-only VCAP-advertising senders (AJA / FPGA) get a video-only
// receive worker; worker-backed control-node-local — app
// owned, not a media container, so profile migration doesn't exist here.
builder.Services.AddSingleton<VideoDecodeService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<VideoDecodeService>());

// RTP data carriage: NodeSocket-backed send/receive by node-local
// IP:port endpoint. No connectors, wire bindings, visual graph, or DataChannel
// carrier model remains.
builder.Services.AddSingleton(static sp => CreateRtpDataCarriageService(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<RtpDataCarriageService>());
builder.Services.AddSingleton(static sp => CreateDataChannelEndpointService(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<DataChannelEndpointService>());

// Scripting subsystem + UI (server feature, no media coupling).
builder.Services.AddSingleton<IScriptEngine, LuaScriptEngine>();
builder.Services.AddSingleton<IScriptEngine, JintScriptEngine>();      // JS beta
builder.Services.AddSingleton<IScriptEngine, CSharpScriptEngine>();    // C#
builder.Services.AddSingleton<ScriptLogHub>();
builder.Services.AddSingleton(static sp => CreateScriptHostServices(sp));
builder.Services.AddSingleton(static sp => CreateScriptEngineService(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<ScriptEngineService>());
builder.Services.AddSingleton<ScriptValidationService>();
builder.Services.AddSingleton<ScriptService>();

builder.Services.AddAuthentication("Bearer").AddJwtBearer();
builder.Services.AddOptions<Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerOptions>("Bearer")
    .Configure<AuthService>((opts, auth) => { auth.ConfigureTokenValidation(opts); ConfigureJwtBearer(opts, auth); });
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();
// viewer = read everything incl. channel/encoder overview;
// operator = viewer + control actions (codec select, trigger — the
// operator tier). Peers/settings/users/scripts/data-path/streams stay admin.
builder.Services.AddAuthorizationBuilder()
    .AddPolicy("viewer", p => p.RequireRole("viewer", "operator", "admin"))
    .AddPolicy("operator", p => p.RequireRole("operator", "admin"))
    .AddPolicy("admin", p => p.RequireRole("admin"));

// WebUI load-time: gzip/brotli the Vite bundle + source maps on the fly
// (Optimal would be brotli's CPU catastrophe on dynamic responses). CSP
// headers go out in the existing security-header middleware below.
builder.Services.AddResponseCompression(static options =>
{
    options.EnableForHttps = true;
    options.Providers.Add<BrotliCompressionProvider>();
    options.Providers.Add<GzipCompressionProvider>();
    options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(["application/javascript"]);
});
builder.Services.Configure<BrotliCompressionProviderOptions>(static o => o.Level = CompressionLevel.Fastest);
builder.Services.Configure<GzipCompressionProviderOptions>(static o => o.Level = CompressionLevel.Fastest);

WebApplication app = builder.Build();

// Schema upgrades happen on every startup: re-kind generic
// audio channels. The guarded ALTER write-backs are
// logged when they occur, never silent.
var startupChannelsDb = app.Services.GetRequiredService<Db>();
startupChannelsDb.MigrateAudioChannelKind(app.Services.GetRequiredService<Serilog.ILogger>());
startupChannelsDb.MigrateVideoEncoders(app.Services.GetRequiredService<Serilog.ILogger>());
// Legacy live audio_io_devices rows migrate once into Media Containers,
// copying the scoped node runtime configuration where possible before retiring
// the old container table. Fresh and already-migrated databases are no-ops.
startupChannelsDb.MigrateAudioIoObjects(app.Services.GetRequiredService<Serilog.ILogger>());

app.UseResponseCompression();
app.UseAuthentication();
app.UseAuthorization();
app.UseMiddleware<Airlock.Control.Redundancy.ControlLockoutMiddleware>();
app.UseWebSockets();
app.UseDefaultFiles();
app.UseStaticFiles(new StaticFileOptions
{
    // Hashed /assets/* bundles may be cached immutably; the SPA shell
    // (index.html) must stay no-store so a new build is seen within one
    // reload.
    OnPrepareResponse = static ctx =>
    {
        if (!ctx.Context.Request.Path.StartsWithSegments("/assets"))
        {
            ctx.Context.Response.Headers.CacheControl = "no-store";
        }
    }
});
app.UseSwagger();
app.UseSwaggerUI();

ChannelManager channels = app.Services.GetRequiredService<ChannelManager>();
AuditService audit = app.Services.GetRequiredService<AuditService>();
Db db = app.Services.GetRequiredService<Db>();
LicenseService license = app.Services.GetRequiredService<LicenseService>();
ChannelCommandGate commandGate = app.Services.GetRequiredService<ChannelCommandGate>();
RedundancyService redundancy = app.Services.GetRequiredService<RedundancyService>();
ConfigChangeBus bus = app.Services.GetRequiredService<ConfigChangeBus>();
// Failback visibility: backup grace elapsed while primary delays restored (#71).
redundancy.BackupGraceExpired = () => license.BackupGrace().Expired;
AlarmOverlayService alarmOverlay = app.Services.GetRequiredService<AlarmOverlayService>();
channels.AlarmDisplayFilter = alarmOverlay.VisibleCodes;
channels.NdiSuffixProvider = redundancy.NdiSuffix;
redundancy.TakeoverRequested += channels.RestartAllRuntimes;
redundancy.RejoinRequested += channels.RestartAllRuntimes;
app.Services.GetRequiredService<AlertMailer>().Suppress = redundancy.Suppress;
app.Services.GetRequiredService<DataRouteManager>().SuppressSends = redundancy.Suppress;
// Licence-aware media transition (ADR-015) passes through unchanged in the
// free 10-channel build; a capped build may drop ALL media.
app.Services.GetRequiredService<DataRouteManager>().SendToEncoder = app.Services.GetRequiredService<RtpDataCarriageService>().SendToEncoder;
var audioEncoders = app.Services.GetRequiredService<AudioEncodeService>();
var audioDelays = app.Services.GetRequiredService<AudioDelayService>();
// Consume boundary-quantised confidence reports from the encrypted standby
// watermark so AES67 TX seats can be marked phase-locked (#270 P3).
audioDelays.Aes67TxSeatResolver = channel => license.Aes67Seats().TxSeated(-channel, 0);
var audioDecoders = app.Services.GetRequiredService<AudioDecodeService>();
audioDecoders.Aes67TxSeatResolver = decoder => license.Aes67Seats().TxSeated(1_000_000 + decoder, 0);
audioDelays.CommandSent += audioEncoders.OnAudioDelayCommand;
audioDelays.StateChanged += audioEncoders.OnAudioDelayState;
ChannelLockService locks = app.Services.GetRequiredService<ChannelLockService>();

locks.EnqueueVideo = (n, kind, source, name) => commandGate.Enqueue(n, kind, source: source, name: name);
locks.EnqueueVideoCensor = channels.EnqueueCensor;
locks.SendAudio = audioDelays.SendCommand;
audioDelays.LockedTo = locks.LeaderOf;
audioDelays.CommandSent += locks.MirrorAudioCommand;
channels.RuntimeNotification += (id, n) => locks.MirrorVideoEvent(id, n.Event);
channels.CensorEnqueued += locks.MirrorVideoCensor;
locks.SetVideoSlate = channels.SetSlateLocked;
channels.SlateChanged += locks.MirrorVideoSlate;
locks.Reload();
var syncClient = app.Services.GetRequiredService<SyncClient>();
syncClient.MasterContact = license.NotifyMasterContact;
syncClient.MasterLost = license.NotifyMasterLost;
var syncServer = app.Services.GetRequiredService<SyncServer>();
var lwrp = app.Services.GetRequiredService<LwrpDeviceManager>();
var lwrpStore = app.Services.GetRequiredService<LwrpStore>();
var gpoDriver = app.Services.GetRequiredService<LwrpGpoDriver>();
var snake = app.Services.GetRequiredService<LwrpSnakeEngine>();
var receivers = app.Services.GetRequiredService<DataReceiverManager>();
var routes = app.Services.GetRequiredService<DataRouteManager>();

// Route handler instances: each holds the services its handlers use (see Program.<Class>.Fields.cs).
var serverHandlers = new ServerHandlers
{
    db = db, audit = audit, bus = bus, receivers = receivers, routes = routes, channels = channels,
    commandGate = commandGate, license = license, redundancy = redundancy, app = app,
    syncClient = syncClient, syncServer = syncServer,
};
var endpoints = new Endpoints { db = db, channels = channels, locks = locks, audit = audit, bus = bus };
var api = new ApiEndpoints { db = db, channels = channels, locks = locks, audit = audit, bus = bus };
var handlers = new Handlers
{
    db = db, audit = audit, bus = bus, app = app, license = license, alarmOverlay = alarmOverlay,
    channels = channels, lwrp = lwrp, lwrpStore = lwrpStore, gpoDriver = gpoDriver, snake = snake,
    locks = locks, ReevaluateDoubleProcessing = serverHandlers.ReevaluateDoubleProcessing,
};

if (db.BootstrapAdminCreated)
{
    Log.Logger.Warning("No users were present — bootstrap admin created: username 'admin', password 'airlock-change-me'. CHANGE IT after first login (Account menu in the web UI).");
    audit.Write(0, "BOOTSTRAP_ADMIN_CREATED", "system", "startup", "{\"username\":\"admin\"}");
}

// Auth endpoints.
// Login rate limit: sliding window per source IP.
var loginWindows = new System.Collections.Concurrent.ConcurrentDictionary<string, (long Start, int Count)>();
app.MapPost("/api/auth/login", async (LoginRequest req, AuthService auth, HttpContext http) =>
{
    string ip = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    long now = Environment.TickCount64;
    (long Start, int Count) w = loginWindows.AddOrUpdate(ip, _ => (now, 1),
        (_, x) => now - x.Start > 10 * 60_000 ? (now, 1) : (x.Start, x.Count + 1));
    if (w.Count > 10)
    {
        return Results.Problem(statusCode: StatusCodes.Status429TooManyRequests,
            detail: "too many login attempts; try again later");
    }
    LoginResult result = await auth.LoginAsync(req.Username, req.Password, http.RequestAborted);
    return result.ToHttpResult();
});

// Machine credentials: OAuth 2.0 client_credentials bearer (machine
// injects).
var tokenWindows = new System.Collections.Concurrent.ConcurrentDictionary<string, (long Start, int Count)>();
app.MapPost("/api/oauth/token", async (HttpContext http, ApiClientService clients, AuthService auth) =>
{
    var form = await http.Request.ReadFormAsync(http.RequestAborted);
    string? ip = http.Connection.RemoteIpAddress?.ToString();
    // Per-IP window applies to UNKNOWN-creds floods only — known-client load
    // stays governed by the per-client cap below.
    if (!clients.TryFindByCredentials(form["client_id"].ToString(), out _))
    {
        long now = Environment.TickCount64;
        (long Start, int Count) w = tokenWindows.AddOrUpdate(ip ?? "unknown", _ => (now, 1),
            (_, x) => now - x.Start > 10 * 60_000 ? (now, 1) : (x.Start, x.Count + 1));
        if (w.Count > 20)
        {
            return Results.Problem(statusCode: StatusCodes.Status429TooManyRequests,
                detail: "too many token attempts; try again later");
        }
    }
    var (ok, doc, error) = clients.TryIssueToken(
        form["grant_type"].ToString(), form["client_id"].ToString(),
        form["client_secret"].ToString(), form["scope"].ToString(), ip);
    if (!ok)
    {
        return Results.Problem(statusCode: StatusCodes.Status401Unauthorized, detail: error);
    }
    string token = auth.CreateMachineToken(doc!);
    return Results.Json(new
    {
        access_token = token,
        token_type = "Bearer",
        expires_in = ApiClientService.TokenLifetimeSeconds,
        scope = doc!.Role,
    });
}).AllowAnonymous();

app.MapGet("/api/auth/modes", () => Results.Json(new { ldap = app.Services.GetRequiredService<AuthService>().LdapAvailable, oidc = app.Services.GetRequiredService<OidcService>().Available }));

// OIDC: browser redirect flow — login redirects to the IdP, the callback
// validates the code, provisions/links the web user, and redirects back to the
// UI with a token in the fragment (no server-side session store needed).
app.MapGet("/api/auth/oidc/login", async (OidcService oidc, HttpContext http) =>
{
    string callback = $"{http.Request.Scheme}://{http.Request.Host}/api/auth/oidc/callback";
    var (ok, status, body, url) = await oidc.BuildAuthorizeUrlAsync(callback, http.RequestAborted);
    return ok ? Results.Redirect(url!) : Results.Json(body, statusCode: status);
});
app.MapGet("/api/auth/oidc/callback", async (string code, string state, string? error, OidcService oidc, HttpContext http) =>
{
    string callback = $"{http.Request.Scheme}://{http.Request.Host}/api/auth/oidc/callback";
    var (ok, redirectOrToken, status, body) =
        await oidc.HandleCallbackAsync(code, state, error, callback, http.RequestAborted);
    return ok ? Results.Redirect(redirectOrToken!) : Results.Json(body, statusCode: status);
});

app.MapPost("/api/users/me/password", async (ChangePasswordRequest req, AuthService auth, ClaimsPrincipal me) =>
{
    long id = long.Parse(me.FindFirst("sub")!.Value);
    return await auth.ChangeOwnPasswordAsync(id, req.Current, req.New);
}).RequireAuthorization("viewer");

// ---- Channel control + status ----
app.MapGet("/api/channels", () => Results.Ok(channels.ChannelList())).RequireAuthorization("viewer");

app.MapPost("/api/channels", (CreateChannelRequest req, ClaimsPrincipal me) =>
{
    if (string.IsNullOrWhiteSpace(req.Name))
    {
        return Results.BadRequest(new { error = "name required" });
    }
    long id = long.Parse(me.FindFirst("sub")!.Value);
    int channels = app.Services.GetRequiredService<ChannelManager>().CreateChannel(req.Name, req.VideoInputUrl is null && req.AudioInputUrl is not null ? ChannelKind.Audio : ChannelKind.Video);
    bus.Publish("channels");
    return Results.Ok(new { channels });
}).RequireAuthorization("admin");

// Delete only the instance row (subscriptions of other channels reject
// it themselves; a check blocks the dangling reference at save).
app.MapDelete("/api/channels/{n:int}", endpoints.DeleteChannel).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/enabled", endpoints.SetEnabled).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/name", endpoints.SetName).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/source", endpoints.SetSource).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/delay-mode", endpoints.SetDelayMode).RequireAuthorization("admin");

app.MapPut("/api/channels/{n:int}/depth-maintenance", endpoints.SetDepthMaintenance).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/lock-to", endpoints.SetLockTo).RequireAuthorization("admin");

app.MapPut("/api/channels/{n:int}/audio-processing", endpoints.SetAudioProcessing).RequireAuthorization("operator");

app.MapGet("/api/channels/{n:int}/censor-config", endpoints.GetCensor).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/censor-config", endpoints.SetCensor).RequireAuthorization("operator");
app.MapGet("/api/channels/{n:int}/transition-fades", endpoints.GetTransitionFades).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/transition-fades", endpoints.SetTransitionFades).RequireAuthorization("operator");

app.MapGet("/api/channels/{n:int}/scte-policy", endpoints.GetScte).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/scte-policy", endpoints.SetScte).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/scte-block/{state}", endpoints.SetScteBlock).RequireAuthorization("operator");

app.MapGet("/api/channels/{n:int}/silence-detect", endpoints.GetSilenceDetect).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/silence-detect", endpoints.SetSilenceDetect).RequireAuthorization("operator");

app.MapPost("/api/channels/{n:int}/censor/{cmd}", endpoints.CensorCommand).RequireAuthorization("operator");

app.MapPut("/api/channels/{n:int}/slate-config", endpoints.SetSlate).RequireAuthorization("admin");

app.MapGet("/api/channels/{n:int}/aux-tracks", endpoints.GetAuxAudioTracks).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/aux-tracks", api.SetAuxTracks).RequireAuthorization("admin");

app.MapGet("/api/channels/{n:int}/audio-track-policies", api.GetAudioPolicies).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/audio-track-policies", api.SetAudioPolicies).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/slate/{cmd}", api.SetSlate).RequireAuthorization("operator");

// ---- Settings (read open, change admin) ----
app.MapGet("/api/settings", api.GetSettings).RequireAuthorization("viewer");

app.MapPut("/api/settings", async (UpdateSettingsRequest req, ChannelManager cm, AudioEncodeService aes, AudioDecodeService ads, EncodeService es, VideoDecodeService vds, DataRouteManager routes, SctePolicyAlarmEvaluator scteAlarms, SnmpAgentService snmp, SyncSettingsService sync, SyncClient syncClient, SyncServer syncServer, Db db, ClaimsPrincipal me) =>
{
    db.SetLockoutMessage(req.LockoutMessage);
    var saveResult = await db.SetControllerSettingsAsync(req);
    if (!saveResult.Success)
    {
        return Results.Problem(saveResult.Error ?? "Failed to save controller settings.");
    }

    cm.RefreshConsoleRuntimePolicy();
    var masterMigrationNotices = saveResult.AppliedExpandedControllers;
    if (syncServer.Role == SyncRole.Master) foreach (int controller in masterMigrationNotices) Log.Logger.Warning("Applied controller-local migration for control node {Controller}.", controller);
    else foreach (int controller in masterMigrationNotices) Log.Logger.Warning("Node {Controller} has no local migration save relationship; it will not join until its legacy save completes on the True Master.", controller);

    // Terminal SCTE alarms are opt-in. The policy serializer refreshes live and
    // snapshot metadata after every runtime save, including saves applied inside
    // a managed restart window.
    scteAlarms.RefreshActive();

    // A controller save or applied managed-channel template save reaches
    // the write buffer; the node regenerates its managed instances, then the
    // refresh below carries the requested HTTP status with the snapshot.
    await sync.PublishNow().ConfigureAwait(false);

    // SNMP listener changes drain/stop and restart in the service; the Control
    // API deliberately does not disable unrelated encoding work beforehand or
    // restart the full console for an address/community change.
    var services = new List<string>();
    if (saveResult.BasicChanged) services.Add("basic object metadata");
    if (saveResult.RelationshipFactsChanged) services.Add("controller relationship");
    if (saveResult.ControlTimingChanged) services.Add("control timing");
    if (saveResult.RestartNotice is not null) services.Add(saveResult.RestartNotice);
    if (saveResult.SctePolicyChanged) services.Add("SCTE-104 alarms");
    if (saveResult.ProtocolListenerFactsChanged) services.Add($"{(saveResult.ControllerNodeId == 0 ? "control-node" : $"node-{saveResult.ControllerNodeId}")} protocol surfaces");
    if (saveResult.SctePolicyRuntimeChanged) services.Add(saveResult.ControllerNodeId == 0
        ? $"{saveResult.SctePolicyRebuiltChannelCount} local channels/containers"
        : "remote SCTE-104 policy hand-off");
    if (saveResult.SnmpListenerChanged)
    {
        try
        {
            await snmp.RestartAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Logger.Warning(ex, "SNMP listener reload failed");
            return Results.Problem(title: "SNMP restart failed",
                detail: ex.Message, statusCode: StatusCodes.Status500InternalServerError);
        }
        services.Add("SNMP");
    }
    var hasReceiverFacts = saveResult.RemoteReceiverFacts is not null;
    if (hasReceiverFacts) services.Add("AES67 receiver discovery");
    // Changing role or the peer/listeners restarts the sync services; both are brought in line.
    if (syncClient.Ensure() | syncServer.Ensure()) services.Add("redundancy sync");
    // Restart the embedded web server so cert/port changes apply without
    // touching the service. Flush this response and the cross-service snapshot
    // first; the short Docker/systemd restart can cover the dashboard refresh.
    // Gated to subsystems that were configured (PanelControlService.Ensure is a
    // no-op while its listener is unconfigured, so an ARM-only change never
    // reaches here) and IHostApplicationLifetime.StopApplication is the
    // container-safe graceful shutdown — distinct from the OS-reboot IRestartService.
    var controlPanelChanged = saveResult.ControlPanelChanged;
    if (controlPanelChanged) services.Add("control-panel");
    if (hasReceiverFacts || controlPanelChanged)
    {
        _ = Task.Delay(1000).ContinueWith(_ => app.Lifetime.StopApplication());
    }
    var serviceList = string.Join(", ", services);
    var handSafetyChanged = req.SctePolicyNode.HasValue;
    return Results.Ok(new
    {
        saved = true,
        coordinated = new[] { "timezone", "epilepsy", "api", "ui", "metadata", "messages", "contacts", "textAssets", "effectImages", "addresses", "controllerRelationship", "controlTiming", "scte", handSafetyChanged ? "handSafety" : null! }.Where(value => value is not null),
        restartNotice = saveResult.RestartNotice,
        applied = services.Count == 0 ? "" : saveResult.SctePolicyChanged ? $"applied without restart ({serviceList})" : $"saved to database and applied ({serviceList})",
    });
}).RequireAuthorization("admin");

// SMTP test — sends a test message synchronously so the caller sees success/failure.
app.MapPost("/api/settings/smtp-test", async (SmtpTestRequest req, AlertMailer mailer, ClaimsPrincipal me) =>
{
    if (string.IsNullOrWhiteSpace(req.ToAddress))
        return Results.Problem(statusCode: 400, detail: "Recipient address required");
    string? err = await mailer.SendTestAsync(req.ToAddress);
    if (err is not null) return Results.Problem(statusCode: 500, detail: "SMTP test failed.");
    return Results.Ok(new { ok = true, to = req.ToAddress });
}).RequireAuthorization("admin");

// Alert groups.
app.MapGet("/api/alert-groups", (Db db) => Results.Ok(db.GetAlertGroups())).RequireAuthorization("viewer");
app.MapPost("/api/alert-groups", (AlertGroupDoc doc, Db db, ClaimsPrincipal me) =>
{
    string? problem = AlertTargets.Validate(doc.Emails, doc.WebhookUrls);
    if (problem is not null)
        return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: problem);
    var saved = db.SaveAlertGroup(doc);
    bus.Publish("alertGroups");
    return Results.Ok(saved);
}).RequireAuthorization("admin");
app.MapPost("/api/alert-groups/{id}/webhook-test", handlers.TestAlertGroupWebhook).RequireAuthorization("admin");
app.MapDelete("/api/alert-groups/{id}", handlers.DeleteAlertGroup).RequireAuthorization("admin");

// LWRP

app.MapGet("/api/lwrp/devices", handlers.LwrpDeviceStatuses).RequireAuthorization("viewer");

app.MapGet("/api/lwrp/devices/{id}/pins", handlers.LwrpDevicePins).RequireAuthorization("viewer");

app.MapPost("/api/lwrp/devices", handlers.AddLwrpDevice).RequireAuthorization("admin");

app.MapGet("/api/lwrp/mappings/gpi", handlers.ListGpiMappings).RequireAuthorization("viewer");
app.MapPost("/api/lwrp/mappings/gpi", handlers.AddGpiMapping).RequireAuthorization("admin");
app.MapDelete("/api/lwrp/mappings/gpi/{id}", handlers.DeleteGpiMapping).RequireAuthorization("admin");


app.MapGet("/api/lwrp/mappings/status", handlers.MappingStates).RequireAuthorization("viewer");
app.MapGet("/api/lwrp/mappings/gpo", handlers.ListGpoMappings).RequireAuthorization("viewer");
app.MapPost("/api/lwrp/mappings/gpo", handlers.AddGpoMapping).RequireAuthorization("admin");
app.MapDelete("/api/lwrp/mappings/gpo/{id}", handlers.DeleteGpoMapping).RequireAuthorization("admin");

app.MapPost("/api/lwrp/gpo/set", handlers.SetGpo).RequireAuthorization("operator");

app.MapPost("/api/lwrp/gpo/release", handlers.ReleaseGpoOverride).RequireAuthorization("operator");

app.MapGet("/api/lwrp/gpo/overrides", handlers.GpoOverrides).RequireAuthorization("viewer");

app.MapPost("/api/lwrp/gpi/set", handlers.SimulateGpi).RequireAuthorization("operator");

// GPIO routing (snake) rules.

app.MapGet("/api/lwrp/routing", handlers.ListRoutingRules).RequireAuthorization("viewer");

app.MapPost("/api/lwrp/routing", handlers.AddRoutingRule).RequireAuthorization("admin");
app.MapPut("/api/lwrp/routing/{id}", handlers.UpdateRoutingRule).RequireAuthorization("admin");
app.MapDelete("/api/lwrp/routing/{id}", handlers.DeleteRoutingRule).RequireAuthorization("admin");
app.MapPut("/api/lwrp/devices/{id}", handlers.UpdateLwrpDevice).RequireAuthorization("admin");
app.MapDelete("/api/lwrp/devices/{id}", handlers.DeleteLwrpDevice).RequireAuthorization("admin");

// User-defined data receivers, edges and host routes.
app.MapGet("/api/receivers", serverHandlers.ListDataReceivers).RequireAuthorization("viewer");
// Claim-completion access control: list this hardware controller's own claimable
// physical interfaces only (the producer-side half of the guardrail; see
// ListNetworkInterfaces).
app.MapGet("/api/system/network-interfaces", ListNetworkInterfaces).RequireAuthorization("viewer");
app.MapPost("/api/receivers", serverHandlers.AddDataReceiver).RequireAuthorization("admin");
app.MapPut("/api/receivers/{id}", serverHandlers.UpdateDataReceiver).RequireAuthorization("admin");
app.MapDelete("/api/receivers/{id}", serverHandlers.DeleteDataReceiver).RequireAuthorization("admin");
app.MapGet("/api/data-routes", serverHandlers.ListDataRoutes).RequireAuthorization("viewer");
app.MapPost("/api/data-routes", serverHandlers.AddDataRoute).RequireAuthorization("admin");
app.MapPut("/api/data-routes/{id}", serverHandlers.UpdateDataRoute).RequireAuthorization("admin");
app.MapDelete("/api/data-routes/{id}", serverHandlers.DeleteDataRoute).RequireAuthorization("admin");

// Per-channel alert notification groups (empty list = all enabled).
app.MapPost("/api/channels/{n:int}/alert-groups", serverHandlers.SetChannelAlertGroups).RequireAuthorization("admin");
app.MapPost("/api/channels/{n:int}/alarm-alert-groups", serverHandlers.SetChannelAlarmAlertGroups).RequireAuthorization("admin");

// Frame clips (on-demand seamless VCAP captures).
app.MapGet("/api/clips", serverHandlers.ListClips).RequireAuthorization("viewer");
app.MapGet("/api/clips/{id}", serverHandlers.GetClip).RequireAuthorization("viewer");
app.MapGet("/api/clips/{id}/video", serverHandlers.GetClipMedia).RequireAuthorization("viewer");
app.MapGet("/api/clips/{id}/audio", serverHandlers.GetClipAudio).RequireAuthorization("viewer");
app.MapDelete("/api/clips/{id}", serverHandlers.DeleteClip).RequireAuthorization("admin");

app.MapGet("/api/ndi/sources", ListNdiSources).RequireAuthorization("viewer");

app.MapGet("/api/test-pattern", GetTestPattern).RequireAuthorization("viewer");
app.MapPost("/api/test-pattern", SetTestPattern).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/fill", serverHandlers.SetFill).RequireAuthorization("admin");
app.MapPost("/api/channels/{n:int}/freeze", serverHandlers.SetFreeze).RequireAuthorization("admin");
app.MapPost("/api/channels/{n:int}/fill-ndi", serverHandlers.SetNdiFill).RequireAuthorization("admin");
app.MapPost("/api/channels/{n:int}/build", serverHandlers.StartChannel).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/rollout", serverHandlers.StopChannel).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/dump", serverHandlers.DumpChannel).RequireAuthorization("operator");

// Video encoders.
app.MapGet("/api/video-encoders", serverHandlers.ListVideoEncoders).RequireAuthorization("viewer");
app.MapPost("/api/video-encoders", serverHandlers.CreateVideoEncoder).RequireAuthorization("admin");
app.MapGet("/api/video-encoders/{id:int}", serverHandlers.GetVideoEncoder).RequireAuthorization("viewer");
app.MapGet("/api/video-encoders/{id:int}/config", handlers.GetVideoEncoderConfig).RequireAuthorization("admin");
app.MapGet("/api/video-encoders/{id:int}/data-inputs", handlers.GetVideoEncoderDataInputs).RequireAuthorization("viewer");
app.MapPut("/api/video-encoders/{id:int}/config", handlers.UpdateVideoEncoderConfig).RequireAuthorization("admin");
app.MapDelete("/api/video-encoders/{id:int}", handlers.DeleteVideoEncoder).RequireAuthorization("admin");
app.MapPost("/api/video-encoders/{id:int}/enable", handlers.EnableVideoEncoder).RequireAuthorization("admin");
app.MapPut("/api/video-encoders/{id:int}/audio-processing", handlers.SetVideoEncoderAudioProcessing).RequireAuthorization("operator");
app.MapGet("/api/video-encoders/{id:int}/preview", GetEncoderPreview).RequireAuthorization("viewer");
app.MapPost("/api/video-encoders/{id:int}/license", handlers.LicenseVideoEncoder).RequireAuthorization("admin");
app.MapPost("/api/channels/{n:int}/delay-license", handlers.LicenseChannelDelay).RequireAuthorization("admin");

// Audio encoders.
app.MapGet("/api/audio-encoders", handlers.ListAudioEncoders).RequireAuthorization("viewer");
app.MapPost("/api/audio-encoders", handlers.CreateAudioEncoder).RequireAuthorization("admin");
app.MapGet("/api/audio-encoders/codec-profiles", handlers.GetAudioCodecProfiles).RequireAuthorization("viewer");
app.MapGet("/api/audio-encoders/{id:int}", handlers.GetAudioEncoder).RequireAuthorization("admin");
app.MapPut("/api/audio-encoders/{id:int}", handlers.UpdateAudioEncoder).RequireAuthorization("admin");
app.MapGet("/api/audio-encoders/{id:int}/data-inputs", handlers.GetAudioEncoderDataInputs).RequireAuthorization("viewer");
// The /panel page's data routes.
MapPanelDisplay(app, channels, db);
app.MapDelete("/api/audio-encoders/{id:int}", handlers.DeleteAudioEncoder).RequireAuthorization("admin");
app.MapPost("/api/audio-encoders/{id:int}/enable", handlers.SetAudioEncoderEnabled).RequireAuthorization("admin");
app.MapPost("/api/audio-encoders/{id:int}/license", handlers.SetAudioEncoderLicense).RequireAuthorization("admin");
app.MapGet("/api/audio-encoders/{id:int}/status", handlers.GetAudioEncoderStatus).RequireAuthorization("viewer");
app.MapGet("/api/audio-encoders/{id:int}/meter", GetAudioEncoderMeter).RequireAuthorization("viewer");
app.MapPut("/api/audio-encoders/{id:int}/audio-processing", handlers.SetAudioEncoderProcessing).RequireAuthorization("operator");
app.MapPost("/api/audio-encoders/{id:int}/cue", handlers.CueAudioEncoder).RequireAuthorization("operator");

// Audio decoders.
app.MapGet("/api/audio-decoders", handlers.ListAudioDecoders).RequireAuthorization("viewer");
app.MapPost("/api/audio-decoders", handlers.CreateAudioDecoder).RequireAuthorization("admin");
app.MapGet("/api/audio-decoders/{id:int}", handlers.GetAudioDecoder).RequireAuthorization("viewer");
app.MapGet("/api/audio-decoders/{id:int}/data-outputs", handlers.GetAudioDecoderDataOutputs).RequireAuthorization("viewer");
app.MapPut("/api/audio-decoders/{id:int}", handlers.UpdateAudioDecoder).RequireAuthorization("admin");
app.MapDelete("/api/audio-decoders/{id:int}", handlers.DeleteAudioDecoder).RequireAuthorization("admin");
app.MapPost("/api/audio-decoders/{id:int}/enable", handlers.SetAudioDecoderEnabled).RequireAuthorization("admin");
app.MapPost("/api/audio-decoders/{id:int}/license", handlers.SetAudioDecoderLicense).RequireAuthorization("admin");
app.MapGet("/api/audio-decoders/{id:int}/status", handlers.GetAudioDecoderStatus).RequireAuthorization("viewer");
app.MapGet("/api/audio-decoders/{id:int}/meter", handlers.GetAudioDecoderMeters).RequireAuthorization("viewer");
app.MapPut("/api/audio-decoders/{id:int}/audio-processing", handlers.SetAudioDecoderProcessing).RequireAuthorization("operator");

// Video decoders.
app.MapGet("/api/video-decoders", handlers.ListVideoDecoders).RequireAuthorization("viewer");
app.MapPost("/api/video-decoders", handlers.CreateVideoDecoder).RequireAuthorization("admin");
app.MapGet("/api/video-decoders/{id:int}", handlers.GetVideoDecoder).RequireAuthorization("viewer");
app.MapGet("/api/video-decoders/{id:int}/data-outputs", handlers.GetVideoDecoderDataOutputs).RequireAuthorization("viewer");
app.MapPut("/api/video-decoders/{id:int}", handlers.UpdateVideoDecoder).RequireAuthorization("admin");
app.MapDelete("/api/video-decoders/{id:int}", handlers.DeleteVideoDecoder).RequireAuthorization("admin");
app.MapPost("/api/video-decoders/{id:int}/enable", handlers.EnableVideoDecoder).RequireAuthorization("admin");
app.MapPost("/api/video-decoders/{id:int}/license", handlers.LicenseVideoDecoder).RequireAuthorization("admin");
app.MapGet("/api/video-decoders/{id:int}/status", handlers.GetVideoDecoderStatus).RequireAuthorization("viewer");
app.MapGet("/api/video-decoders/{id:int}/preview", GetVideoDecoderPreview).RequireAuthorization("viewer");

app.MapGet("/api/fills", serverHandlers.ListFills).RequireAuthorization("viewer");
app.MapPost("/api/fills", serverHandlers.UploadFill).RequireAuthorization("admin");
app.MapGet("/api/fills/{id}/preview", serverHandlers.GetFillPreview).RequireAuthorization("viewer");
app.MapDelete("/api/fills/{id}", serverHandlers.DeleteFill).RequireAuthorization("admin");

// Audio media tokens resolve to captioned APAC under /data/fillsaudio.
app.MapGet("/api/audio-fills", serverHandlers.ListAudioFills).RequireAuthorization("viewer");
app.MapPost("/api/audio-fills", serverHandlers.UploadAudioFill).RequireAuthorization("admin");
app.MapDelete("/api/audio-fills/{id}", serverHandlers.DeleteAudioFill).RequireAuthorization("admin");

// Fill, audio-fill and censor schedules.
app.MapGet("/api/channels/{n:int}/audio-schedule", handlers.ListAudioSchedules).RequireAuthorization("viewer");
app.MapPost("/api/channels/{n:int}/audio-schedule", handlers.SaveAudioSchedule).RequireAuthorization("operator");
app.MapDelete("/api/channels/{n:int}/audio-schedule/{id}", handlers.DeleteAudioSchedule).RequireAuthorization("operator");
app.MapGet("/api/channels/{n:int}/fill-schedule", handlers.ListFillSchedules).RequireAuthorization("viewer");
app.MapPost("/api/channels/{n:int}/fill-schedule", handlers.SaveFillSchedule).RequireAuthorization("operator");
app.MapDelete("/api/channels/{n:int}/fill-schedule/{id}", handlers.DeleteFillSchedule).RequireAuthorization("operator");
app.MapGet("/api/channels/{n:int}/censor-schedule", handlers.ListCensorSchedules).RequireAuthorization("viewer");
app.MapPost("/api/channels/{n:int}/censor-schedule", handlers.SaveCensorSchedule).RequireAuthorization("operator");
app.MapDelete("/api/channels/{n:int}/censor-schedule/{id}", handlers.DeleteCensorSchedule).RequireAuthorization("operator");

// Resolved machine hardware identity, for the server-detail page
// (channel refs name a physical card, not a raw index). Probe results are
// cached; safe to call repeatedly.
app.MapGet("/api/server/status", serverHandlers.GetServerStatus).RequireAuthorization("viewer");

// Commercial licence: read status, unlock online or offline.
app.MapGet("/api/license", serverHandlers.GetLicense).RequireAuthorization("viewer");
app.MapPost("/api/license/activate", serverHandlers.ActivateLicense).RequireAuthorization("admin");
app.MapPost("/api/license/trial", serverHandlers.StartTrial).RequireAuthorization("admin");
app.MapPost("/api/license/deactivate", serverHandlers.DeactivateLicense).RequireAuthorization("admin");

// Backup: consistent SQLite snapshot of the whole config (VACUUM INTO), downloaded whole.
app.MapGet("/api/server/backup", serverHandlers.DownloadBackup).RequireAuthorization("admin");

// Restart the whole Airlock process (container-safe: exits via graceful shutdown;
// the orchestrator restarts it). Never reboots the host OS.
app.MapPost("/api/server/restart", serverHandlers.RestartServer).RequireAuthorization("admin");

// First-run setup wizard. Re-openable while setupComplete=false.
app.MapPost("/api/setup/complete", serverHandlers.CompleteSetup).RequireAuthorization("admin");

app.MapPost("/api/setup/rearm", serverHandlers.RearmSetup).RequireAuthorization("admin");

// System factory reset: back to a pristine install, real restart.
app.MapPost("/api/server/factory-reset", serverHandlers.FactoryReset).RequireAuthorization("admin");

// Redundancy: role/peer/key config + takeover/rejoin actions.
app.MapGet("/api/redundancy", serverHandlers.GetRedundancy).RequireAuthorization("viewer");
app.MapPut("/api/redundancy", serverHandlers.UpdateRedundancy).RequireAuthorization("admin");
app.MapPost("/api/redundancy/regenerate-key", serverHandlers.RegenerateKey).RequireAuthorization("admin");
app.MapPost("/api/redundancy/takeover", serverHandlers.Takeover).RequireAuthorization("operator");
app.MapPost("/api/redundancy/rejoin", serverHandlers.Rejoin).RequireAuthorization("operator");
app.MapGet("/api/redundancy/children", serverHandlers.ListChildren).RequireAuthorization("viewer");

// Media-container media sync: serve the standby its media relationships
// verbatim + derived effect-tick token, over the same authenticated wss as ConfigSync.
// Bearer is the SHARED HMAC secret; same gate as the /ws/sync WebSocket.
app.MapGet("/api/sync/media/{kind}/{id}/{file}", serverHandlers.ServeSyncMedia).AllowAnonymous();

// Stream Triggering (templates): CRUD + execution.
app.MapGet("/api/trigger-templates", serverHandlers.ListTemplates).RequireAuthorization("viewer");
app.MapPost("/api/trigger-templates", serverHandlers.UpsertTemplate).RequireAuthorization("admin");
app.MapDelete("/api/trigger-templates/{id}", serverHandlers.DeleteTemplate).RequireAuthorization("admin");

// Machine API clients. Secret generated once.
app.MapGet("/api/api-clients", (ApiClientService svc) => Results.Ok(svc.GetAll())).RequireAuthorization("admin");
app.MapPost("/api/api-clients", (CreateApiClientRequest req, ApiClientService svc, ClaimsPrincipal me) =>
{
    return svc.Create(req.Name, req.Role, UserId(me)).ToHttpResult();
}).RequireAuthorization("admin");
app.MapPost("/api/api-clients/{id}/enabled", (string id, EnabledRequest req, ApiClientService svc, ClaimsPrincipal me) =>
    svc.SetEnabled(id, req.Enabled, UserId(me)) ? Results.Ok() : Results.NotFound()).RequireAuthorization("admin");
app.MapDelete("/api/api-clients/{id}", (string id, ApiClientService svc, ClaimsPrincipal me) =>
    svc.Delete(id, UserId(me)) ? Results.Ok() : Results.NotFound()).RequireAuthorization("admin");

// Embedded Controller Playout Surface (beta, opt-in). Console is
// HTTP; the port runs its own static server (app-control contract
// plane only; no media loopback).
app.MapGet("/api/panel/tokens", (PanelTokenService svc) => Results.Ok(svc.List())).RequireAuthorization("admin");
app.MapPost("/api/panel/tokens", handlers.CreatePanelToken).RequireAuthorization("admin");
app.MapPost("/api/panel/tokens/{id}/enabled", handlers.SetPanelTokenEnabled).RequireAuthorization("admin");
app.MapDelete("/api/panel/tokens/{id}", handlers.DeletePanelToken).RequireAuthorization("admin");
app.MapGet("/api/panel/status", handlers.GetPanelStatus).RequireAuthorization("admin");

// Front-end audit search (paged).
app.MapGet("/api/audit", (DateTime? from, DateTime? to, int? channel, int? limit, int? offset, AuditService svc) =>
{
    return Results.Ok(svc.Search(from, to, channel, limit ?? 200, offset ?? 0));
}).RequireAuthorization("viewer");
app.MapDelete("/api/audit", (ClaimsPrincipal me, AuditService svc) =>
{
    long userId = long.Parse(me.FindFirst("sub")!.Value);
    int deleted = svc.ClearHistory(userId);
    return Results.Ok(new { deleted });
}).RequireAuthorization("admin");

// SNMP management enrichment: the read-only management information base.
app.MapGet("/api/snmp/mib", () => Results.Ok(AirlockMib.Definitions)).RequireAuthorization("viewer");

app.MapPost("/api/channels/{n:int}/dev/source", serverHandlers.SetSourcePresent).RequireAuthorization("admin");

// Stats: reset accumulators. Video reset also clears event logs.
app.MapPost("/api/channels/{n:int}/stats/reset", serverHandlers.ResetStats).RequireAuthorization("operator");
app.MapPost("/api/server/failback", serverHandlers.RequestFailback).RequireAuthorization("operator");
app.MapPost("/api/video-encoders/{id:int}/stats/reset", handlers.ResetVideoEncoderStats).RequireAuthorization("operator");
app.MapPost("/api/audio-encoders/{id:int}/stats/reset", handlers.ResetAudioEncoderStats).RequireAuthorization("operator");
app.MapPost("/api/audio-decoders/{id:int}/stats/reset", handlers.ResetAudioDecoderStats).RequireAuthorization("operator");
app.MapPost("/api/video-decoders/{id:int}/stats/reset", handlers.ResetVideoDecoderStats).RequireAuthorization("operator");
app.MapPost("/api/receivers/{id}/stats/reset", (string id, DataReceiverManager svc, ClaimsPrincipal me) =>
{
    long uid = long.Parse(me.FindFirst("sub")!.Value);
    if (!svc.ResetStats(id)) return Results.NotFound();
    audit.Write(0, "STATS_RESET", uid, $"{id} receiver");
    return Results.Ok(new { receiver = id, command = "resetstats" });
}).RequireAuthorization("operator");
app.MapPost("/api/data-routes/{id}/stats/reset", (string id, DataRouteManager svc, ClaimsPrincipal me) =>
{
    long uid = long.Parse(me.FindFirst("sub")!.Value);
    if (!svc.ResetStats(id)) return Results.NotFound();
    audit.Write(0, "STATS_RESET", uid, $"{id} route");
    return Results.Ok(new { route = id, command = "resetstats" });
}).RequireAuthorization("operator");

// Production metrics (counters + pipeline-depth gauge, Prometheus text).
app.MapGet("/api/metrics", () => Results.Text(MetricsService.Render(channels),
    "text/plain; version=0.0.4", System.Text.Encoding.UTF8)).RequireAuthorization("viewer");

// Channel meters: a tap of the channel ("in" or "out"), and a video channel's aux tracks.
app.MapGet("/api/channels/{n:int}/meter/{tap}", handlers.GetChannelMeter).RequireAuthorization("viewer");
app.MapGet("/api/channels/{n:int}/aux-meters", handlers.GetChannelAuxMeters).RequireAuthorization("viewer");

// Web preview streamer: named endpoints on the three tap points.
// Remote monitoring is admin-gated; the control-node local guard admits
// exactly loopback callers whose resolved node is the primary power-up
// node. WebSocket endpoints split their second
// segment via MapPreviewWebSocket.
app.Map("/ws/preview/{n:int}/{tap}", static (HttpContext http, int n, string tap, PreviewHub hub) =>
    http.Request.MapPreviewWebSocket(n, tap, hub)).RequireAuthorization("viewer");

// Audio stream preview: compressed ADTS AAC-LC, not raw PCM.
app.Map("/ws/audio/{n:int}/{tap}", static (HttpContext http, int n, string tap, AudioStreamHub hub) =>
    http.Request.MapPreviewWebSocket(n, tap, hub)).RequireAuthorization("viewer");

app.Map("/ws/audio-encoders/{id:int}", static (HttpContext http, int id, AudioStreamHub hub) =>
    http.Request.MapPreviewWebSocket(AudioEncodeService.MonitorKeyBase + id, hub)).RequireAuthorization("viewer");

app.Map("/ws/audio-decoders/{id:int}", static (HttpContext http, int id, AudioStreamHub hub) =>
    http.Request.MapPreviewWebSocket(AudioDecodeService.MonitorKeyBase + id, hub)).RequireAuthorization("viewer");

app.Map("/ws/telemetry", ServeTelemetrySocket).RequireAuthorization("viewer");

app.MapGet("/api/channels/{n:int}/audio", (int n, AudioDelayService svc) =>
    Results.Stream(svc.PreviewStream(n), "audio/aac", enableRangeProcessing: false)
).RequireAuthorization("viewer");
app.MapGet("/api/audio-channels", ListAudioChannels).RequireAuthorization("viewer");


// Audio devices, as the audio delay core's own device probe reports them.
app.MapGet("/api/audio/devices", ProbeAudioDevicesAsync).RequireAuthorization("viewer");

// One device's probe by name (its channels), from the same core probe.
app.MapGet("/api/audio/devices/{name}/channels", ProbeAudioDeviceAsync).RequireAuthorization("viewer");

// Audio I/O, AES67 and Livewire clock.
app.MapGet("/api/audio-io", handlers.ListAudioIo).RequireAuthorization("viewer");
app.MapGet("/api/audio-io/{id}/monitor", handlers.MonitorAudioIo).RequireAuthorization("viewer");
app.MapGet("/api/aes67/sources", ListAes67Sources).RequireAuthorization("viewer");
app.MapGet("/api/livewire/clock", GetLivewireClock).RequireAuthorization("viewer");
app.MapGet("/api/aes67/sync", handlers.GetAes67Sync).RequireAuthorization("viewer");
app.MapPost("/api/audio-io", handlers.CreateAudioIo).RequireAuthorization("admin");
app.MapPut("/api/audio-io/{id}", handlers.UpdateAudioIo).RequireAuthorization("admin");
app.MapDelete("/api/audio-io/{id}", handlers.DeleteAudioIo).RequireAuthorization("admin");
app.MapPut("/api/channels/{n:int}/audio-config", handlers.UpdateChannelAudioConfig).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/audio/enabled", handlers.SetChannelAudioEnabled).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/audio/{action}", handlers.RunChannelAudioAction).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/trigger", serverHandlers.TriggerChannel).RequireAuthorization("operator");

app.MapGet("/api/alarms/history", (int? channel, int? code, int? limit, AuditService audit) =>
    Results.Ok(audit.GetAlarmHistory(channel, code, limit, app.Lifetime.ApplicationStopped))
).RequireAuthorization("viewer");

app.MapGet("/api/alarms", (AlarmSnapshotProvider snapshots, AlarmOverlayService overlay) =>
    overlay.Apply(snapshots.Snapshot()) is var (rows, chips) ? Results.Ok(new { alarms = rows, chipVisibleCount = chips }) : Results.Ok()).RequireAuthorization("viewer");
app.MapPost("/api/alarms/ack", handlers.AckAlarm).RequireAuthorization("operator");
app.MapPost("/api/alarms/dismiss", handlers.DismissAlarm).RequireAuthorization("operator");

// Users, keys and subscriptions.
app.MapGet("/api/users", async (Db db, AuthService au) => Results.Ok(await au.GetAllUsersAsync(db, excludeSystem: true))).RequireAuthorization("admin");
app.MapPost("/api/users", async (CreateUserRequest req, AuthService au, ClaimsPrincipal me) =>
{
    long adminId = long.Parse(me.FindFirst("sub")!.Value);
    var result = await au.CreateUserAsync(req.Username, req.Password, req.Role, adminId);
    return result.ToOk(_ => new { created = true });
}).RequireAuthorization("admin");
app.MapDelete("/api/users/{id}", async (string id, AuthService au, ClaimsPrincipal me) =>
{
    long adminId = long.Parse(me.FindFirst("sub")!.Value);
    var result = await au.DeleteUserAsync(id, adminId);
    return result.ToOk(_ => new { deleted = true });
}).RequireAuthorization("admin");
app.MapPost("/api/users/{id}/role", async (string id, UserRoleRequest req, AuthService au, ClaimsPrincipal me) =>
{
    long adminId = long.Parse(me.FindFirst("sub")!.Value);
    var result = await au.SetApplicationRoleOverrideAsync(id, req.Role, req.RoleEpoch, adminId);
    return result.ToHttpResult();
}).RequireAuthorization("admin");
app.MapDelete("/api/users/{id}/role-override", async (string id, AuthService au, ClaimsPrincipal me) =>
{
    long adminId = long.Parse(me.FindFirst("sub")!.Value);
    var result = await au.ClearApplicationRoleOverrideAsync(id, adminId);
    return result.ToHttpResult();
}).RequireAuthorization("admin");

// ---- Embedded Controller Script Engine ----
// Infra, first concrete consumer: operator-authored Lua automation behind
// a mandatory execution controller. Nothing loads/runs until authored to disk + DB.
app.MapGet("/api/scripts", ListScripts).RequireAuthorization("admin");
app.MapGet("/api/scripts/{id:int}", GetScript).RequireAuthorization("admin");
app.MapGet("/api/scripts/{id:int}/versions", GetScriptHistory).RequireAuthorization("admin");
app.MapPost("/api/scripts", CreateScript).RequireAuthorization("admin");
app.MapPut("/api/scripts/{id:int}", UpdateScript).RequireAuthorization("admin");
app.MapPost("/api/scripts/{id:int}/activate/{version:int}", (int id, int version, ScriptService s, ClaimsPrincipal me) =>
    ScriptSaveResponse(s.Activate(id, version, ActorName(me)))).RequireAuthorization("admin");
app.MapPost("/api/scripts/{id:int}/enabled", (int id, EnabledRequest req, ScriptService s, ClaimsPrincipal me) =>
    s.SetEnabled(id, req.Enabled, ActorName(me)) ? Results.Ok() : Results.NotFound())
    .RequireAuthorization("admin");
app.MapPost("/api/scripts/{id:int}/run", serverHandlers.RunScript).RequireAuthorization("admin");
app.MapPost("/api/scripts/validate", (Airlock.Control.ScriptDoc doc, ScriptService s) =>
    Results.Ok(s.Validate(doc.Language, doc.Source))).RequireAuthorization("admin");
app.MapDelete("/api/scripts/{id:int}", (int id, ScriptService s, ClaimsPrincipal me) =>
    s.Delete(id, ActorName(me)) ? Results.Ok() : Results.NotFound()).RequireAuthorization("admin");

// ---- Runtime script variables (first slice) ----
// UI-minimal this slice: the list endpoint + the editor's picker; set/delete
// stay API-only until an operator asks for the editor UI.
app.MapGet("/api/script-vars", serverHandlers.ListScriptVars).RequireAuthorization("admin");
app.MapPut("/api/script-vars/{name}", serverHandlers.SetScriptVar).RequireAuthorization("admin");
app.MapDelete("/api/script-vars/{name}", serverHandlers.DeleteScriptVar).RequireAuthorization("admin");

// ---- Web preview SPA + hubs ----
app.MapGet("/panel", () => Results.Content(PanelHtml.Content, "text/html"));
// Back-to-console helper: resolve the current operator's own control URL
// from this controller's preview feeders (each preview's ndi_stream_name binds
// to a managed channel / encoder on this very controller;
// there is no stored URL to drift).
app.MapGet("/api/panel-display/snapshot", (EncodeService enc, AudioEncodeService aenc, AudioDecodeService adec, AudioDelayService delay) => Results.Ok(app.Services.GetRequiredService<PanelControlService>().Snapshot())).RequireAuthorization("admin");

// Proxy one encoder's own local preview
// JPEG as a MJPEG stream for the video previews of the panel display.
// Unlike /ws/preview/{n}/{tap} (a per-channel, authenticated PreviewHub
// WebSocket), encoder previews are served as a single-frame JPEG endpoint
// (PipelineTap is channel-only), so each
// MJPEG frame is the encoder's latest JPEG rather than a second
// WebSocket for a still image.
// The video-encoder counterpart to channel preview (mirrors panel-display
// preview/audio-encoder preview, but single JPEG - PipelineTap is the only
// channel stream source).
// The /panel page calls these two without signing in, so, like its other routes, they answer only
// while the panel display is enabled in the settings.
app.MapGet("/api/panel-display/venc-preview/{id:int}", (int id) => !db.GetSettings().PanelDisplayEnabled ? Results.NotFound() :
    RemotePreviewProxy.VideoEncoder(id, redundancy, app.Lifetime.ApplicationStopping));

app.MapGet("/api/panel-display/preview/{n:int}/{tap}", (int n, string tap, PreviewHub hub) =>
    !db.GetSettings().PanelDisplayEnabled ? Results.NotFound() : hub.ServeWebSocket(null, n, tap));

// Live script log stream: admin-only WebSocket of every subscribed
// script's log entries (ring backlog sent first), broadcast by the engine
// publish path. The Scripts page subscribes while open.
app.Map("/ws/scripts/log", ServeScriptLogSocket).RequireAuthorization("admin");

// Server-to-server config sync (WSS client, PeerConfigSyncService).

app.Map("/ws/sync", async static (HttpContext http, SyncServer srv) =>
    http.WebSockets.IsWebSocketRequest ? await srv.HandleAsync(http) : Results.BadRequest()).AllowAnonymous();

// Receiver event console: every inbound connection attempt from a machine
// that is not a configured editable receiver is visible so a caller can be
// added directly from the rejection row instead of via Settings → audit.
app.Map("/ws/receivers/log", ServeReceiverLogSocket).RequireAuthorization("viewer");

app.Run();


partial class Program
{
}
