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

// Runs three ways: plain console, inside a Docker container, or as an OS
// service — Windows Service (C17) or systemd (C19), both via the same host.

WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
});

// C19 (#83): service data dir. Explicit DataDir config (appsettings/env) wins;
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
    // under the data dir (#123.3).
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

// Auth (C4): LDAP client + auth service + JWT bearer.
builder.Services.AddSingleton<ILdapClient, LdapClient>();
builder.Services.AddSingleton<AuthService>();
builder.Services.AddSingleton<ApiClientService>();  // #199 machine credentials
builder.Services.AddSingleton<OidcService>();       // C16 OIDC Add-on
builder.Services.AddSingleton<TriggerService>();    // C13a ad-hoc triggers
builder.Services.AddSingleton(static sp => new AudioIoRegistry(sp.GetRequiredService<Serilog.ILogger>()));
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

// C11 LWRP see learning.md entry
builder.Services.AddSingleton<LwrpStore>();
builder.Services.AddSingleton<LwrpDeviceManager>();
builder.Services.AddSingleton(static sp => new LwrpGpoDriver(
    sp.GetRequiredService<LwrpDeviceManager>(),
    sp.GetRequiredService<LwrpStore>(),
    sp.GetRequiredService<Serilog.ILogger>()));
// C14: dedicated, non-blocking delay/relay GPO worker. Startup order matters:
// start GPO output first, command core later, relay worker last.
builder.Services.AddSingleton(static sp => new GpioDelayRelay(
    sp.GetRequiredService<LwrpGpoDriver>(),
    sp.GetRequiredService<Db>(),
    sp.GetRequiredService<Serilog.ILogger>()));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<GpioDelayRelay>());
builder.Services.AddSingleton(static sp => new LwrpSnakeEngine(
    sp.GetRequiredService<LwrpDeviceManager>(),
    sp.GetRequiredService<LwrpGpoDriver>(),
    sp.GetRequiredService<ChannelManager>(),
    sp.GetRequiredService<AudioDelayService>(),
    sp.GetRequiredService<Serilog.ILogger>()));

// Start the command core only after GPO output + audio core are registered
// as running. Snake may refer to any channel before its first clip has loaded.
builder.Services.AddHostedService(static sp => sp.GetRequiredService<ChannelManager>());
builder.Services.AddHostedService(static sp => sp.GetRequiredService<VideoFillScheduleService>());
builder.Services.AddHostedService(static sp => sp.GetRequiredService<GpioService>());
builder.Services.AddHostedService(static sp => sp.GetRequiredService<LwrpGpoDriver>());
builder.Services.AddHostedService(static sp => sp.GetRequiredService<LwrpSnakeEngine>());
builder.Services.AddHostedService(static sp => sp.GetRequiredService<LwrpDeviceManager>());

// C24 user-defined data receivers + C26 routing.
builder.Services.AddSingleton<DataReceiverLogHub>();
builder.Services.AddSingleton<DataReceiverManager>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<DataReceiverManager>());
builder.Services.AddSingleton(static sp => new DataRouteManager(
    sp.GetRequiredService<ChannelManager>(),
    sp.GetRequiredService<DataReceiverManager>(),
    sp.GetRequiredService<Db>(),
    sp.GetRequiredService<AuditService>(),
    sp.GetRequiredService<Serilog.ILogger>()));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<DataRouteManager>());

// C9 TCP control server sits on the command core; its listener/socket service isolation
// is still a scalability follow-up (see features.md).
builder.Services.AddHostedService<TcpControlService>();

// C10 minimal panel auth/profile + control service.
builder.Services.AddSingleton(static sp => new PanelTokenService(
    sp.GetRequiredService<Db>(),
    sp.GetRequiredService<AuditService>(),
    sp.GetRequiredService<AuthService>()));
builder.Services.AddSingleton(static sp => new PanelControlService(
    sp.GetRequiredService<ChannelManager>(),
    sp.GetRequiredService<AudioDelayService>(),
    sp.GetRequiredService<EncodeService>(),
    sp.GetRequiredService<AudioEncodeService>(),
    sp.GetRequiredService<AudioDecodeService>(),
    sp.GetRequiredService<Aes67DiscoveryService>(),
    sp.GetRequiredService<LivewireClockService>(),
    sp.GetRequiredService<PreviewHub>(),
    sp.GetRequiredService<LicenseService>(),
    sp.GetRequiredService<Db>(),
    sp.GetRequiredService<NdiService>(),
    sp.GetRequiredService<AlarmOverlayService>()));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<PanelControlService>());

// C22 audit retention (prune old users/passwords/devices/receivers/alert targets per setting).
builder.Services.AddHostedService<AuditRetentionService>();

// C23 e-mail notifications.
builder.Services.AddSingleton<AlertMailer>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<AlertMailer>());

// C25 console alarms. One neutral active-alarm evaluator/history service is
// shared by automatic route alarms and protocol-native SNMP alarms.
builder.Services.AddSingleton(static sp => new AlarmNotifier(
    sp.GetRequiredService<Db>(),
    sp.GetRequiredService<AuditService>(),
    sp.GetRequiredService<AlertMailer>(),
    sp.GetRequiredService<ChannelManager>(),
    sp.GetRequiredService<ChannelLockService>(),
    sp.GetRequiredService<AudioDelayService>(),
    sp.GetRequiredService<EncodeService>(),
    sp.GetRequiredService<AudioEncodeService>(),
    sp.GetRequiredService<NdiService>(),
    sp.GetRequiredService<LwrpDeviceManager>(),
    sp.GetRequiredService<DataReceiverManager>(),
    sp.GetRequiredService<DataRouteManager>(),
    sp.GetRequiredService<LicenseService>(),
    sp.GetRequiredService<Serilog.ILogger>()));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<AlarmNotifier>());
builder.Services.AddSingleton(static sp => new AlarmSnapshotProvider(
    sp.GetRequiredService<AlarmNotifier>(),
    sp.GetRequiredService<Db>()));
builder.Services.AddSingleton<AlarmOverlayService>();
builder.Services.AddSingleton(static sp => new SnmpAgentService(
    sp.GetRequiredService<Db>(),
    sp.GetRequiredService<AlarmSnapshotProvider>(),
    sp.GetRequiredService<AuditService>(),
    sp.GetRequiredService<Serilog.ILogger>()));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<SnmpAgentService>());

// C20c read-only telemetry: per-second encoder deltas fanned out over a
// WebSocket for the web UI (mirrors PreviewHub's ticker/fan-out shape).
builder.Services.AddSingleton<TelemetryHub>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<TelemetryHub>());

// C20a TLL / licensing.
builder.Services.AddSingleton<ITllClient, TllClient>();
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<LicenseService>());
builder.Services.AddHostedService<DockerLicenseService>(); // #22: idempotent --license auto-claim
// 30-minute runtime cap while unlicenced — still running when C20 demos stopped (#23).
builder.Services.AddSingleton(static sp => new UnlicensedRuntimeLimiter(
    sp.GetRequiredService<ChannelManager>(),
    sp.GetRequiredService<EncodeService>(),
    sp.GetRequiredService<LicenseService>()));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<UnlicensedRuntimeLimiter>());

// C21k redundancy: config-change pub-sub, hot-standby sync (primary server + standby client).
builder.Services.AddSingleton<ConfigChangeBus>();
builder.Services.AddSingleton(static sp => new SyncApplier(
    sp.GetRequiredService<Db>(),
    sp.GetRequiredService<ConfigChangeBus>(),
    sp.GetRequiredService<Serilog.ILogger>()));
builder.Services.AddSingleton<MediaSyncService>();
builder.Services.AddSingleton<SyncServer>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<SyncServer>());
builder.Services.AddSingleton<SyncClient>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<SyncClient>());
builder.Services.AddSingleton(static sp => new RedundancyService(
    sp.GetRequiredService<Db>(),
    sp.GetRequiredService<Serilog.ILogger>()));

// C5 + C20e: delay config + encode workers + redundancy/licence monitors.
builder.Services.AddSingleton<AudioDelayService>();
builder.Services.AddSingleton<EncodeService>();
builder.Services.AddSingleton<AudioEncodeService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<EncodeService>());
builder.Services.AddHostedService(static sp => sp.GetRequiredService<AudioDelayService>());
builder.Services.AddHostedService(static sp => sp.GetRequiredService<AudioEncodeService>());

builder.Services.AddSingleton<AudioDecodeService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<AudioDecodeService>());

// #21: decode-only VCAP-advertising senders (AJA / FPGA) get a video-only
// receive worker; worker-backed control-node-local (ADR-024 Decoders) — app
// owned, not a media container, so profile migration doesn't exist here.
builder.Services.AddSingleton<VideoDecodeService>();
builder.Services.AddHostedService(static sp => sp.GetRequiredService<VideoDecodeService>());

// C26 M6 RTP data carriage: NodeSocket-backed send/receive by node-local
// IP:port endpoint. No connectors, wire bindings, visual graph, or DataChannel
// carrier model remains.
builder.Services.AddSingleton(static sp => new RtpDataCarriageService(
    sp.GetRequiredService<Serilog.ILogger>(),
    sp.GetRequiredService<NodeSocketRegistry>()));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<RtpDataCarriageService>());
builder.Services.AddSingleton(static sp => new DataChannelEndpointService(
    sp.GetRequiredService<Db>(),
    sp.GetRequiredService<RtpDataCarriageService>(),
    sp.GetRequiredService<EncodeService>(),
    sp.GetRequiredService<AudioDecodeService>(),
    sp.GetRequiredService<VideoDecodeService>()));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<DataChannelEndpointService>());

// C13a: scripting subsystem + UI (server feature, no media coupling).
builder.Services.AddSingleton<IScriptEngine, LuaScriptEngine>();
builder.Services.AddSingleton<IScriptEngine, JintScriptEngine>();      // #17 JS beta
builder.Services.AddSingleton<IScriptEngine, CSharpScriptEngine>();    // #9 Tier 2a C#
builder.Services.AddSingleton<ScriptLogHub>();
builder.Services.AddSingleton(static sp => CreateScriptHostServices(sp));
builder.Services.AddSingleton(static sp => CreateScriptEngineService(sp));
builder.Services.AddHostedService(static sp => sp.GetRequiredService<ScriptEngineService>());
builder.Services.AddSingleton<ScriptValidationService>();
builder.Services.AddSingleton<ScriptService>();

builder.Services.AddAuthentication("Bearer").AddJwtBearer();
builder.Services.AddOptions<Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerOptions>("Bearer")
    .Configure<AuthService>((opts, auth) => auth.ConfigureTokenValidation(opts));
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();
// #193: viewer = read everything incl. channel/encoder overview (C18);
// operator = viewer + control actions (codec select, trigger — the C18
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

// Schema upgrades happen on every startup: re-kind pre-#253 generic
// audio channels (ADR-025 / #253). The guarded ALTER write-backs are
// logged when they occur, never silent.
var startupChannelsDb = app.Services.GetRequiredService<Db>();
startupChannelsDb.MigrateAudioChannelKind(app.Services.GetRequiredService<Serilog.ILogger>());
startupChannelsDb.MigrateVideoEncoders(app.Services.GetRequiredService<Serilog.ILogger>());
// Legacy live audio_io_devices rows migrate once into Media Containers (#325),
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
    // reload (serverFindings #13385).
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
redundancy.BackupGraceExpired = () => channels.OperationalDelayGraceExpired;
AlarmOverlayService alarmOverlay = app.Services.GetRequiredService<AlarmOverlayService>();
channels.AlarmDisplayFilter = alarmOverlay.VisibleCodes;
channels.NdiSuffixProvider = redundancy.NdiSuffix;
redundancy.TakeoverRequested += channels.RestartAllRuntimes;
redundancy.RejoinRequested += channels.RestartAllRuntimes;
app.Services.GetRequiredService<AlertMailer>().Suppress = redundancy.Suppress;
app.Services.GetRequiredService<DataRouteManager>().SuppressSends = redundancy.Suppress;
// Licence-aware media transition (ADR-015) passes through unchanged in the
// free 10-channel build; a capped build may drop ALL media.
app.Services.GetRequiredService<DataRouteManager>().SendToEncoder = license.IsTransferAuthorized;
var audioEncoders = app.Services.GetRequiredService<AudioEncodeService>();
audioEncoders.SuppressOutputs = license.AreMediaContainersSuppressed;
var audioDelays = app.Services.GetRequiredService<AudioDelayService>();
audioDelays.SuppressOutputs = license.AreMediaContainersSuppressed;
// Consume boundary-quantised confidence reports from the encrypted standby
// watermark so AES67 TX seats can be marked phase-locked (#270 P3).
audioDelays.Aes67TxSeatResolver = audioEncoders.Aes67TxSeatFor;
var audioDecoders = app.Services.GetRequiredService<AudioDecodeService>();
audioDecoders.SuppressOutputs = license.AreMediaContainersSuppressed;
audioDecoders.Aes67TxSeatResolver = audioEncoders.Aes67TxSeatFor;
app.Services.GetRequiredService<DataChannelEndpointService>().SuppressOutputs = license.AreMediaContainersSuppressed;
app.Services.GetRequiredService<EncodeService>().SuppressOutputs = license.AreMediaContainersSuppressed;
audioDelays.CommandSent += audioEncoders.OnAudioDelayCommand;
audioDelays.StateChanged += audioEncoders.OnAudioDelayState;
ChannelLockService locks = app.Services.GetRequiredService<ChannelLockService>();

locks.EnqueueVideo = (n, kind, source, name) => commandGate.Enqueue(n, kind, source: source, name: name);
locks.EnqueueVideoCensor = channels.EnqueueCensor;
locks.SendAudio = audioDelays.SendCommand;
audioDelays.LockedTo = locks.LeaderOf;
audioDelays.CommandSent += locks.MirrorAudioCommand;
channels.RuntimeNotification += SendProgressToAll;
channels.CensorEnqueued += locks.MirrorVideoCensor;
locks.SetVideoSlate = channels.SetSlateLocked;
channels.SlateChanged += locks.MirrorVideoSlate;
bus.CollectionChanged += async name =>
{
    if (name == "dataroutes")
        await app.Services.GetRequiredService<DataRouteManager>().ReloadAsync(app.Lifetime.ApplicationStopping).ConfigureAwait(false);
    else if (name == "silence")
        channels.RefreshSilenceConfigurations();
    else if (name == "censor")
        channels.RefreshCensorMasks(app.Lifetime.ApplicationStopping);
    else if (name == "scte428")
        channels.ApplyPendingScte428Clocks();
    app.Services.GetRequiredService<DataRouteManager>().RequestVisualRefresh();
};
locks.Reload();
var syncClient = app.Services.GetRequiredService<SyncClient>();
syncClient.MasterContact = license.NotifyMasterContact;
syncClient.MasterLost = license.NotifyMasterLost;
redundancy.ConfigChanged += () => app.Services.GetRequiredService<GpioDelayRelay>().InvalidateConfiguration();
var syncServer = app.Services.GetRequiredService<SyncServer>();
// Output watermark: delay maintenance relies on delay>=4s by default.
audioDelays.WatermarkResolver = channel =>
    channels.IsChannelRunning(channel) && channels.IsVideoAtSinkWatermark(channel);

if (db.BootstrapAdminCreated)
{
    Log.Logger.Warning("No users were present — bootstrap admin created: username 'admin', password 'airlock-change-me'. CHANGE IT after first login (Account menu in the web UI).");
    audit.Write(0, "BOOTSTRAP_ADMIN_CREATED", "system", "startup", "{\"username\":\"admin\"}");
}

// C4 auth endpoints.
// Login rate limit (C4): sliding window per source IP.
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

// #199 machine credentials: OAuth 2.0 client_credentials bearer (machine
// injects + client-service-tokens entry 2026-06-04).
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

// C16 OIDC: browser redirect flow — login redirects to the IdP, the callback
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
app.MapGet("/api/channels", () => Results.Ok(channels.Snapshot())).RequireAuthorization("viewer");

app.MapPost("/api/channels", async (CreateChannelRequest req, AudioDelayService delays, ClaimsPrincipal me) =>
{
    if (string.IsNullOrWhiteSpace(req.Name))
    {
        return Results.BadRequest(new { error = "name required" });
    }
    long id = long.Parse(me.FindFirst("sub")!.Value);
    int channels = await delays.AddChannelAsync(req.VideoInputUrl, req.AudioInputUrl, id, req.Name);
    return Results.Ok(new { channels });
}).RequireAuthorization("admin");

// Delete only the instance row (subscriptions of other channels reject
// it themselves; Check 7 blocks the dangling reference at save).
app.MapDelete("/api/channels/{n:int}", async (int n, AudioDelayService delays, ClaimsPrincipal me) =>
{
    long id = long.Parse(me.FindFirst("sub")!.Value);
    // #325 primary-only bonus: runtime provisionings that claim a stream
    // without spawning an instance return true without touching state and
    // keep their owning container alive.
    return await delays.DeleteChannelAsync(n, id)
        ? Results.Ok(new { deleted = n, kind = delays.GetChannelKind(n) })
        : Results.NotFound();
}).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/enabled", async (int n, EnabledRequest req, ChannelManager cm, Db db, ChannelLockService locks, ClaimsPrincipal me) =>
{
    long id = long.Parse(me.FindFirst("sub")!.Value);
    // C19b persistence first, so a restart (service or container) reboots in this
    // state — the existing tests/protocols set only changed the in-memory channel.
    db.SetChannelEnabled(n, req.Enabled, id);
    await cm.SetEnabledAsync(n, req.Enabled);
    if (!req.Enabled)
    {
        locks.UnlockAll(n);
    }
    return Results.Ok(new { channel = n, enabled = req.Enabled });
}).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/name", async (int n, NameRequest req, ChannelManager cm, Db db, ClaimsPrincipal me) =>
{
    long id = long.Parse(me.FindFirst("sub")!.Value);
    db.SetChannelName(n, req.Name, id);
    await cm.SetNameAsync(n, req.Name).ConfigureAwait(false);
    return Results.Ok(new { channel = n, name = req.Name });
}).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/source", async (int n, SourceRequest req, AudioDelayService delays, ClaimsPrincipal me) =>
{
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(
        n, CommandKind.SetSource, source: req.Source ?? "", name: req.Name ?? "");
    if (gate.Accepted)
    {
        // #201: persist only the stream. VISIBLE NDI identity is generated
        // from this row and the channel delay; never store a display name.
        long authoritativeId = await delays.AllocateActivationIdAsync(n).ConfigureAwait(false);
        delays.ApplyCachedActivationId(n, authoritativeId);
        channels.QueueAuthoritativeActivationId(n, authoritativeId);
        // ADR-020: audit records the reference the UX displays; the free-text
        // ad-hoc path (name == "") records the source URL, and a vanished
        // preset records an em-dash instead of a bare raw id (#147).
        IReadOnlyList<SourceOption> presets = channels.AvailableSources();   // #175
        bool namedPreset = !string.IsNullOrEmpty(req.Name)
                        && presets.Any(s => string.Equals(s.Name, req.Name, StringComparison.Ordinal));
        string activationDetail = namedPreset || string.IsNullOrEmpty(req.Name)
            ? (string.IsNullOrEmpty(req.Name) ? (req.Source ?? "") : req.Name)
            : "—";                                                           // #181
        long id = long.Parse(me.FindFirst("sub")!.Value);
        audit.Write(channel: n, action: "SOURCE", userId: id, detail: activationDetail);
        return Results.Ok(new { channel = n, command = "source", status = "queued" });
    }
    return Results.Conflict(new { error = Describe(gate.Rejection) });
}).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/delay-mode", async (int n, DelayModeRequest req, AudioDelayService delays, ClaimsPrincipal me) =>
{
    if (!Enum.IsDefined(typeof(DelayMode), req.Mode))
    {
        return Results.BadRequest(new { error = "unknown mode" });
    }
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(n, CommandKind.SetDelayMode, mode: req.Mode);
    if (gate.Accepted)
    {
        long authoritativeId = await delays.AllocateActivationIdAsync(n).ConfigureAwait(false);
        delays.ApplyCachedActivationId(n, authoritativeId);
        channels.QueueAuthoritativeActivationId(n, authoritativeId);
        long id = long.Parse(me.FindFirst("sub")!.Value);
        audit.Write(channel: n, action: "MODE", userId: id, detail: req.Mode.ToString());
        return Results.Ok(new { channel = n, command = "mode", status = "queued" });
    }
    return Results.Conflict(new { error = Describe(gate.Rejection) });
}).RequireAuthorization("admin");

app.MapPut("/api/channels/{n:int}/depth-maintenance", async (int n, DepthMaintenanceRequest req, AudioDelayService delays, ClaimsPrincipal me) =>
{
    if (!Enum.IsDefined(typeof(DepthMaintenanceMode), req.Mode))
        return Results.BadRequest(new { error = "unknown mode" });
    if (req.MaxTcPushSeconds is not double tc || double.IsNaN(tc) || double.IsInfinity(tc) || tc < 0 || tc > 0.25)
        return Results.BadRequest(new { error = "maxTcPushSeconds must be between 0 and 0.25" });
    AudioChannelConfiguration published = delays.GetConfig(n);
    var expected = new AudioDepthMaintenanceSettings(req.Mode, published.Depth.MaxTcPushSeconds);
    var desired = new AudioDepthMaintenanceSettings(req.Mode, TimeSpan.FromSeconds(tc));
    ChannelCommandGate.Outcome gate = commandGate.EnqueueDepthMaintenance(
        n, expected, desired);
    if (gate.Accepted)
    {
        long authoritativeId = await delays.AllocateActivationIdAsync(n).ConfigureAwait(false);
        delays.ApplyCachedActivationId(n, authoritativeId);
        channels.QueueAuthoritativeActivationId(n, authoritativeId);
        long id = long.Parse(me.FindFirst("sub")!.Value);
        audit.Write(channel: n, action: "DEPTH_MAINTENANCE", userId: id, detail: $"{desired.Mode}:{tc:0.################}");
        return Results.Ok(new { channel = n, command = "depthmaintenance", status = "queued" });
    }
    return Results.Conflict(new { error = Describe(gate.Rejection) });
}).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/lock-to", (int n, LockToRequest req, ChannelLockService locks, ClaimsPrincipal me) =>
{
    long id = long.Parse(me.FindFirst("sub")!.Value);
    if (!locks.TryLockTo(n, req.Leader, out string reason))
    {
        return Results.Conflict(new { error = reason });
    }
    audit.Write(channel: n, action: "LOCK", userId: id, detail: $"leader={req.Leader}");
    return Results.Ok(new { channel = n, command = "lockto", leader = req.Leader });
}).RequireAuthorization("admin");

app.MapPut("/api/channels/{n:int}/audio-processing", async (int n, AudioProcessingSettings req, AudioDelayService delays, ClaimsPrincipal me) =>
{
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(n, CommandKind.SetAudioProcessing, processing: req);
    if (gate.Accepted)
    {
        long authoritativeId = await delays.AllocateActivationIdAsync(n).ConfigureAwait(false);
        delays.ApplyCachedActivationId(n, authoritativeId);
        channels.QueueAuthoritativeActivationId(n, authoritativeId);
        long id = long.Parse(me.FindFirst("sub")!.Value);
        audit.Write(channel: n, action: "AUDIO_PROCESSING", userId: id, detail: "Loudness/normalisation changed");
        return Results.Ok(new { channel = n, command = "audioprocessing", status = "queued" });
    }
    return Results.Conflict(new { error = Describe(gate.Rejection) });
}).RequireAuthorization("operator");

app.MapGet("/api/channels/{n:int}/censor-config", (int n) =>
    Results.Ok(channels.GetCensorSettings(n))).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/censor-config", (int n, FrameCensorSettings settings, ClaimsPrincipal me) =>
{
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(n, CommandKind.UpdateCensorSettings, censorSettings: settings);
    if (!gate.Accepted) return Results.Conflict(new { error = Describe(gate.Rejection) });
    long id = long.Parse(me.FindFirst("sub")!.Value);
    audit.Write(channel: n, action: "CENSOR_CONFIG", userId: id,
        detail: $"{(settings.Enabled ? "Enabled" : "Disabled")}, {settings.Boxes.Count} boxes, fill({settings.FrameIntervalFrames})");
    return Results.Ok(new { channel = n, command = "censorconfig", status = "queued" });
}).RequireAuthorization("operator");
app.MapGet("/api/channels/{n:int}/transition-fades", (int n) =>
    Results.Ok(channels.GetTransitionFadeSettings(n))).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/transition-fades", (int n, TransitionFadeSettings settings, ClaimsPrincipal me) =>
{
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(n, CommandKind.UpdateTransitionFades, transitionFades: settings);
    if (!gate.Accepted)
        return Results.Conflict(new { error = Describe(gate.Rejection) });
    long id = long.Parse(me.FindFirst("sub")!.Value);
    audit.Write(channel: n, action: "TRANSITION_FADES", userId: id,
        detail: $"{(settings.Enabled ? "Enabled" : "Disabled")}, out {settings.FadeOutMs}ms, in {settings.FadeInMs}ms");
    return Results.Ok(new { channel = n, command = "transitionfades", status = "queued" });
}).RequireAuthorization("operator");

app.MapGet("/api/channels/{n:int}/scte-policy", (int n) =>
    Results.Ok(channels.GetSctePolicySettings(n))).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/scte-policy", async (int n, SctePolicySettings settings, AudioDelayService delays, ClaimsPrincipal me) =>
{
    if (settings.Enabled)
    {
        if (!Enum.IsDefined(typeof(SctePolicyMode), settings.Mode))
            return Results.BadRequest(new { error = "policy mode is invalid" });
        if (settings.BlackHoldSeconds is > 3600)
            return Results.BadRequest(new { error = "black hold must be between 0 and 3600 seconds" });
        if (settings.FillVideoPath.Any(char.IsControl)
            || settings.FillAudioPath.Any(char.IsControl)
            || !FileVcap.IsResolvableFrameAlignedVcap(settings.FillVideoPath))
            return Results.BadRequest(new { error = "VC2 fill must resolve to a uniform embedded-CA 60/1 or 60000/1001 VCAP file" });
        IReadOnlyList<string> fillCodes = SmpteCaApacFileCodec.FileExtensions.ToArray();
        if (!FileVcap.TryResolveContentPath(settings.FillAudioPath, fillCodes, out _))
            return Results.BadRequest(new { error = "audio fill must resolve to an existing captioned APAC media file after %AIRLOCK_* expansion" });
    }
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(n, CommandKind.UpdateSctePolicy, scte: settings);
    if (!gate.Accepted)
        return Results.Conflict(new { error = Describe(gate.Rejection) });
    long authoritativeId = await delays.AllocateActivationIdAsync(n).ConfigureAwait(false);
    delays.ApplyCachedActivationId(n, authoritativeId);
    channels.QueueAuthoritativeActivationId(n, authoritativeId);
    return Results.Ok(new { channel = n, command = "sctepolicy", status = "queued" });
}).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/scte-block/{state}", (int n, string state, ClaimsPrincipal me) =>
{
    var isBlocked = state.Equals("on", StringComparison.OrdinalIgnoreCase);
    if (!isBlocked && !state.Equals("off", StringComparison.OrdinalIgnoreCase))
        return Results.BadRequest(new { error = "state must be on or off" });
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(n, CommandKind.SetSctePolicyBlocked, isBlocked: isBlocked);
    return gate.Accepted
        ? Results.Ok(new { channel = n, command = "sctepolicyblock", blocked = isBlocked, status = "queued" })
        : Results.Conflict(new { error = Describe(gate.Rejection) });
}).RequireAuthorization("operator");

app.MapGet("/api/channels/{n:int}/silence-detect", (int n) =>
    Results.Ok(channels.GetSilenceSettings(n))).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/silence-detect", (int n, SilenceDetectSettings settings, ClaimsPrincipal me) =>
{
    if (settings.Enabled && (settings.AttackSeconds is < 1 or > 3600 || settings.ReleaseSeconds is < 1 or > 3600))
        return Results.BadRequest(new { error = "attack and release must each be between 1 and 3600 seconds" });
    if (settings.Enabled && (settings.ThresholdDb is < -120 or > 0))
        return Results.BadRequest(new { error = "threshold must be between -120 and 0 dB" });
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(n, CommandKind.UpdateSilenceSettings, silence: settings);
    if (!gate.Accepted) return Results.Conflict(new { error = Describe(gate.Rejection) });
    long id = long.Parse(me.FindFirst("sub")!.Value);
    audit.Write(channel: n, action: "SILENCE_CONFIG", userId: id,
        detail: $"{(settings.Enabled ? "Enabled" : "Disabled")}, {settings.ThresholdDb:F1} dB alarm {settings.Alarm}");
    return Results.Ok(new { channel = n, command = "silenceconfig", status = "queued" });
}).RequireAuthorization("operator");

app.MapPost("/api/channels/{n:int}/censor/{cmd}", async (int n, string cmd, ClaimsPrincipal me) =>
{
    if (!cmd.Equals("on", StringComparison.OrdinalIgnoreCase) && !cmd.Equals("off", StringComparison.OrdinalIgnoreCase))
    {
        return Results.NotFound();
    }
    bool on = cmd.Equals("on", StringComparison.OrdinalIgnoreCase);
    CommandKind kind = on ? CommandKind.StartCensorFrame : CommandKind.StopCensorFrame;
    long authoritativeId = await app.Services.GetRequiredService<AudioDelayService>()
        .AllocateActivationIdAsync(n).ConfigureAwait(false);
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(
        n, kind, abortOutputs: on, activationId: authoritativeId);
    if (gate.Accepted)
    {
        channels.QueueAuthoritativeActivationId(n, authoritativeId);
        long id = long.Parse(me.FindFirst("sub")!.Value);
        audit.Write(channel: n, action: "CENSOR_" + cmd.ToUpperInvariant(), userId: id);
        return Results.Ok(new { channel = n, command = "censor" + cmd, status = "queued" });
    }
    return Results.Conflict(new { error = Describe(gate.Rejection) });
}).RequireAuthorization("operator");

app.MapPut("/api/channels/{n:int}/slate-config", (int n, SlateSettings s, ChannelManager cm, Db db) =>
{
    if (s.Start > s.End)
    {
        return Results.BadRequest(new { error = "start exceeds end" });
    }
    if (s.Text.Length > 160)
    {
        return Results.BadRequest(new { error = "text max 160 chars" });
    }
    if (!Enum.IsDefined(typeof(SlateMediaLayout), s.MediaLayout))
        return Results.BadRequest(new { error = "mediaLayout is invalid" });
    if (!Enum.TryParse(s.VerticalAlignment, out SlateVerticalAlignment _))
        return Results.BadRequest(new { error = "verticalAlignment must be top, middle or bottom" });
    if (!Enum.TryParse(s.HorizontalAlignment, out SlateHorizontalAlignment _))
        return Results.BadRequest(new { error = "horizontalAlignment must be left or right" });
    db.SetSlateSettings(n, s);
    channels.RebuildSlate(n);
    // #113 phase 2: slate state (scripted or operator-forced) survives a
    // channel-process restart via the persisted spec — no bespoke
    // rehydration needed here; the spec setter re-asserts it.
    return Results.Ok(new { channel = n, command = "slateconfig" });
}).RequireAuthorization("admin");

app.MapGet("/api/channels/{n:int}/aux-tracks", (int n, ChannelManager cm) =>
{
    if (cm.GetInput(n) is not { } input)
        return Results.NotFound();
    IReadOnlyList<AuxAudioTrack> configured = input.Video.IsFile
        ? cm.GetAuxAudioTracks(n).ToList()
        : input.AudioOnly
            ? input.Audio.Tracks.Skip(1)
                .Select((track, index) => track with { Index = index + 1 }).ToList()
            : input.Audio.Tracks;
    return Results.Ok(new
    {
        total = input.Audio.TrackCount,
        tracks = configured
            .Select(track => new { track.Index, track.Channels, track.SampleRate })
            .ToList(),
    });
}).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/aux-tracks", (int n, List<AuxAudioTrack> tracks, ChannelManager cm, Db db) =>
{
    if (cm.GetInput(n) is not { } input)
        return Results.NotFound();
    // Audio-only channels keep their embedded aux tracks in the main input
    // config (agents.md channel-kind contract). The peak card reads the
    // channel's side effects; run before configuration persistence so a
    // rejected layout change leaves the saved config untouched.
    if (input.AudioOnly)
    {
        cm.ReplaceMainAuxTracks(n, tracks);
        return Results.Ok(new { channel = n, command = "auxtracks" });
    }
    db.SetAuxAudioTracks(n, tracks);
    cm.RebuildInput(n);
    return Results.Ok(new { channel = n, command = "auxtracks" });
}).RequireAuthorization("admin");

app.MapGet("/api/channels/{n:int}/audio-track-policies", (int n, ChannelManager cm, Db db) =>
    cm.GetInput(n) is not null ? Results.Ok(db.GetNdiAudioTrackPolicies(n)) : Results.NotFound()).RequireAuthorization("viewer");
app.MapPut("/api/channels/{n:int}/audio-track-policies", (int n, List<NdiAudioTrackPolicy> policies, ChannelManager cm, Db db, AudioDelayService delays) =>
{
    if (delays.GetKind(n) != ChannelKind.Video)
        return Results.BadRequest(new { error = "Contributions are configurable on video channels only" });
    db.SetNdiAudioTrackPolicies(n, policies);
    cm.ApplyNdiAudioTrackPolicies(n);
    return Results.Ok(new { channel = n, command = "audiotrackpolicies" });
}).RequireAuthorization("admin");

app.MapPost("/api/channels/{n:int}/slate/{cmd}", async (int n, string cmd, ChannelManager cm, ClaimsPrincipal me) =>
{
    if (!cmd.Equals("on", StringComparison.OrdinalIgnoreCase) && !cmd.Equals("off", StringComparison.OrdinalIgnoreCase))
    {
        return Results.NotFound();
    }
    CommandKind kind = cmd.Equals("on", StringComparison.OrdinalIgnoreCase)
        ? CommandKind.StartSlate
        : CommandKind.StopSlate;
    long authoritativeId = await app.Services.GetRequiredService<AudioDelayService>()
        .AllocateActivationIdAsync(n).ConfigureAwait(false);
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(n, kind, activationId: authoritativeId);
    if (gate.Accepted)
    {
        cm.QueueAuthoritativeActivationId(n, authoritativeId);
        long id = long.Parse(me.FindFirst("sub")!.Value);
        audit.Write(channel: n, action: "SLATE_" + cmd.ToUpperInvariant(), userId: id);
        return Results.Ok(new { channel = n, command = "slate" + cmd, status = "queued" });
    }
    return Results.Conflict(new { error = Describe(gate.Rejection) });
}).RequireAuthorization("operator");

// ---- Settings (read open, change admin) ----
app.MapGet("/api/settings", (LicenseService lic, RedundancyService r, PanelControlService panel) => Results.Ok(new
{
    epilepsyLimit = Db.EpilepsyLimit,
    licensed = lic.IsLicensed,
    licenceState = lic.State,
    redundancyRole = r.Role.ToString().ToLowerInvariant(),
    serverLocked = r.IsLockedOut,
    controlPanelEnabled = panel.IsEnabled,
    controlPanelHost = panel.Host,
    controlPanelPort = panel.SecurePort,
})).RequireAuthorization("viewer");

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

    // #78: a controller save or applied managed-channel template save reaches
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
    // #97: changing role or the peer/listeners restarts the sync services.
    if (syncClient.Ensure() || syncServer.Ensure()) services.Add("redundancy sync");
    // C19: restart the embedded web server so cert/port changes apply without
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
        await Task.Delay(1000).ConfigureAwait(false);
        Environment.Exit(0);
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
    if (err is not null) return Results.Problem(statusCode: 500, detail: $"SMTP test failed.");
    return Results.Ok(new { ok = true, to = req.ToAddress });
}).RequireAuthorization("admin");

// #24 alert groups.
app.MapGet("/api/alert-groups", (Db db) => Results.Ok(db.GetAlertGroups())).RequireAuthorization("viewer");
app.MapPost("/api/alert-groups", (AlertGroupDoc doc, Db db, ClaimsPrincipal me) =>
{
    string? problem = AlertTargets.Validate(doc.Emails, doc.WebhookUrls);
    if (problem is not null)
        return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: problem);
    return Results.Ok(db.SaveAlertGroup(doc));
}).RequireAuthorization("admin");
app.MapPost("/api/alert-groups/{id}/webhook-test", async (string id, AlertMailer mailer, ClaimsPrincipal me) =>
{
    if (string.IsNullOrWhiteSpace(id)) return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: "id required");
    string? err = await mailer.SendWebhookTestAsync(id);
    return err is not null ? Results.Problem(statusCode: StatusCodes.Status500InternalServerError, detail: "Webhook test failed.") : Results.Ok(new { ok = true });
}).RequireAuthorization("admin");
app.MapDelete("/api/alert-groups/{id}", (string id, Db db, ClaimsPrincipal me) =>
    db.DeleteAlertGroup(id).IsSuccess ? Results.Ok() : Results.NotFound()).RequireAuthorization("admin");

// C9 LWRP
var lwrp = app.Services.GetRequiredService<LwrpDeviceManager>();
var lwrpStore = app.Services.GetRequiredService<LwrpStore>();

app.MapGet("/api/lwrp/devices", () => Results.Ok(lwrp.GetAll())).RequireAuthorization("viewer");

app.MapGet("/api/lwrp/devices/{id}/pins", (string id) =>
    Results.Ok(lwrp.GetMcuPins(id))).RequireAuthorization("viewer");

app.MapPost("/api/lwrp/devices", (LwrpDeviceRequest req, ClaimsPrincipal me) =>
{
    long userId = long.Parse(me.FindFirst("sub")!.Value);
    return lwrp.SaveDraft(Guid.NewGuid().ToString("N"), req, userId).ToHttpResult();
}).RequireAuthorization("admin");

app.MapGet("/api/lwrp/mappings/gpi", (string? controllerNodeId) =>
{
    if (controllerNodeId == null)
        return Results.Ok(lwrpStore.GetAllGpiMappings());

    var cnd = lwrpStore.GetWithControllerNodeObjectName(int.Parse(controllerNodeId));
    return Results.Ok(lwrpStore.GetGpiMappings(cnd!.Value.Cnd.ControllerNodeId));
}).RequireAuthorization("viewer");
app.MapPost("/api/lwrp/mappings/gpi", (LwrpGpiMappingRequest req, ClaimsPrincipal me) =>
    HandleMappingResult(lwrp.SaveGpiMappingDraft(Guid.NewGuid().ToString("N"), req, UserId(me)))).RequireAuthorization("admin");
app.MapDelete("/api/lwrp/mappings/gpi/{id}", (string id, ClaimsPrincipal me) =>
    HandleMappingResult(lwrp.DeleteGpiMappingDraft(id, UserId(me)))).RequireAuthorization("admin");

var gpoDriver = app.Services.GetRequiredService<LwrpGpoDriver>();

app.MapGet("/api/lwrp/mappings/status", () => Results.Ok(gpoDriver.GetAllStatuses())).RequireAuthorization("viewer");
app.MapGet("/api/lwrp/mappings/gpo", (string? controllerNodeId) =>
{
    if (controllerNodeId == null)
        return Results.Ok(lwrpStore.GetAllGpoMappings());

    var cnd = lwrpStore.GetWithControllerNodeObjectName(int.Parse(controllerNodeId));
    return Results.Ok(lwrpStore.GetGpoMappings(cnd!.Value.Cnd.ControllerNodeId));
}).RequireAuthorization("viewer");
app.MapPost("/api/lwrp/mappings/gpo", (LwrpGpoMappingRequest req, ClaimsPrincipal me) =>
    HandleMappingResult(lwrp.SaveGpoMappingDraft(Guid.NewGuid().ToString("N"), req, UserId(me)))).RequireAuthorization("admin");
app.MapDelete("/api/lwrp/mappings/gpo/{id}", (string id, ClaimsPrincipal me) =>
    HandleMappingResult(lwrp.DeleteGpoMappingDraft(id, UserId(me)))).RequireAuthorization("admin");

app.MapPost("/api/lwrp/gpo/set", async (LwrpGpoSetRequest req, ClaimsPrincipal me) =>
    await gpoDriver.SetGpoAsync(req.ControllerNodeId, req.Device, req.Number, req.State, req.ActionId ?? Guid.NewGuid().ToString("N")) is var r && r.IsValid
        ? Results.Ok(new { controllerNodeId = req.ControllerNodeId, device = req.Device, number = req.Number, state = req.State.ToString(), actionId = r.Value })
        : Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: r.Error ?? "GPO set failed."))
    .RequireAuthorization("operator");

app.MapPost("/api/lwrp/gpo/release", async (LwrpGpoSetRequest req, ClaimsPrincipal me) =>
    await gpoDriver.ReleaseGpoAsync(req.ControllerNodeId, req.Device, req.Number, req.ActionId ?? Guid.NewGuid().ToString("N")) is var r && r.IsValid
        ? Results.Ok(new { controllerNodeId = req.ControllerNodeId, device = req.Device, number = req.Number, state = "released", actionId = r.Value })
        : Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: r.Error ?? "GPO release failed."))
    .RequireAuthorization("operator");

app.MapGet("/api/lwrp/gpo/overrides", (string? controllerNodeId) =>
{
    return gpoDriver.GetOverrides(controllerNodeId == null ? null : int.Parse(controllerNodeId));
}).RequireAuthorization("viewer");

app.MapPost("/api/lwrp/gpi/set", async (LwrpGpoSetRequest req, ClaimsPrincipal me) =>
    await gpoDriver.SetGpiAsync(req.ControllerNodeId, req.Device, req.Number, req.State, req.ActionId ?? Guid.NewGuid().ToString("N")) is var r && r.IsValid
        ? Results.Ok(new { controllerNodeId = req.ControllerNodeId, device = req.Device, number = req.Number, state = req.State.ToString(), actionId = r.Value })
        : Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: r.Error ?? "GPI set failed."))
    .RequireAuthorization("operator");

// C11 GPIO routing (snake) rules.
var snake = app.Services.GetRequiredService<LwrpSnakeEngine>();

app.MapGet("/api/lwrp/routing", (string? controllerNodeId) =>
{
    return Results.Ok(snake.GetAll(controllerNodeId == null ? null : int.Parse(controllerNodeId)));
}).RequireAuthorization("viewer");

app.MapPost("/api/lwrp/routing", (LwrpRoutingRuleRequest req, ClaimsPrincipal me) =>
    HandleMappingResult(snake.SaveDraft(Guid.NewGuid().ToString("N"), req, UserId(me)))).RequireAuthorization("admin");
app.MapPut("/api/lwrp/routing/{id}", (string id, LwrpRoutingRuleRequest req, ClaimsPrincipal me) =>
    HandleMappingResult(snake.SaveDraft(id, req, UserId(me)))).RequireAuthorization("admin");
app.MapDelete("/api/lwrp/routing/{id}", (string id, ClaimsPrincipal me) =>
    HandleMappingResult(snake.DeleteDraft(id, UserId(me)))).RequireAuthorization("admin");
app.MapPut("/api/lwrp/devices/{id}", (string id, LwrpDeviceRequest req, ClaimsPrincipal me) =>
{
    long userId = long.Parse(me.FindFirst("sub")!.Value);
    return lwrp.SaveDraft(id, req, userId).ToHttpResult();
}).RequireAuthorization("admin");
app.MapDelete("/api/lwrp/devices/{id}", (string id, ClaimsPrincipal me) =>
{
    long userId = long.Parse(me.FindFirst("sub")!.Value);
    return lwrp.DeleteDraft(id, userId).ToHttpResult();
}).RequireAuthorization("admin");

// C24/C26 user-defined data receivers, edges and host routes.
var receivers = app.Services.GetRequiredService<DataReceiverManager>();
var routes = app.Services.GetRequiredService<DataRouteManager>();
app.MapGet("/api/receivers", (string? controllerNodeId) =>
{
    return Results.Ok(receivers.Snapshot(controllerNodeId == null ? null : int.Parse(controllerNodeId)));
}).RequireAuthorization("viewer");
// Claim-completion access control: list this hardware controller's own claimable
// physical interfaces only (the producer-side half of the guardrail; see
// NetworkInterfaceProvider).
app.MapGet("/api/system/network-interfaces", NetworkInterfaceProvider.Enumerate).RequireAuthorization("viewer");
app.MapPost("/api/receivers", (DataReceiverRequest req, ClaimsPrincipal me) =>
    HandleMappingResult(receivers.SaveDraft(Guid.NewGuid().ToString("N"), req, UserId(me)))).RequireAuthorization("admin");
app.MapPut("/api/receivers/{id}", (string id, DataReceiverRequest req, ClaimsPrincipal me) =>
    HandleMappingResult(receivers.SaveDraft(id, req, UserId(me)))).RequireAuthorization("admin");
app.MapDelete("/api/receivers/{id}", (string id, ClaimsPrincipal me) =>
    HandleMappingResult(receivers.DeleteDraft(id, UserId(me)))).RequireAuthorization("admin");
app.MapGet("/api/data-routes", (string? controllerNodeId) =>
{
    return Results.Ok(routes.Snapshot(controllerNodeId == null ? null : int.Parse(controllerNodeId)));
}).RequireAuthorization("viewer");
app.MapPost("/api/data-routes", (DataRouteRequest req, ClaimsPrincipal me) =>
    HandleMappingResult(routes.SaveDraft(Guid.NewGuid().ToString("N"), req, UserId(me)))).RequireAuthorization("admin");
app.MapPut("/api/data-routes/{id}", (string id, DataRouteRequest req, ClaimsPrincipal me) =>
    HandleMappingResult(routes.SaveDraft(id, req, UserId(me)))).RequireAuthorization("admin");
app.MapDelete("/api/data-routes/{id}", (string id, ClaimsPrincipal me) =>
    HandleMappingResult(routes.DeleteDraft(id, UserId(me)))).RequireAuthorization("admin");

// #24 per-channel alert notification groups (empty list = all enabled).
app.MapPost("/api/channels/{n:int}/alert-groups", (int n, ChannelAlertGroupsRequest req, AlarmNotifier notifier, ClaimsPrincipal me) =>
{
    notifier.SetChannelAlertGroups(n, req.Groups, UserId(me));
    return Results.Ok();
}).RequireAuthorization("admin");
app.MapPost("/api/channels/{n:int}/alarm-alert-groups", (int n, ChannelAlertGroupsRequest req, AlarmNotifier notifier, ClaimsPrincipal me) =>
{
    notifier.SetChannelAlarmAlertGroups(n, req.Groups, UserId(me)); return Results.Ok();
}).RequireAuthorization("admin");

// #178 frame clips (on-demand seamless VCAP captures).
app.MapGet("/api/clips", (int? controllerNodeId) =>
{
    return Results.Ok(channels.GetClips(controllerNodeId: controllerNodeId));
}).RequireAuthorization("viewer");
app.MapGet("/api/clips/{id}", (string id) => channels.GetClip(id) is { } c ? Results.Ok(c) : Results.NotFound()).RequireAuthorization("viewer");
app.MapGet("/api/clips/{id}/video", (string id) =>
    channels.GetVideoStream(id) is { } s ? Results.File(s.Stream, "video/mp4", enableRangeProcessing: true) : Results.NotFound()).RequireAuthorization("viewer");
app.MapGet("/api/clips/{id}/audio", (string id) =>
    channels.GetAudioStream(id) is { } s ? Results.File(s.Stream, "audio/wav", enableRangeProcessing: true) : Results.NotFound()).RequireAuthorization("viewer");
app.MapDelete("/api/clips/{id}", (string id, ClaimsPrincipal me) =>
{
    ClipRemovalResult r = channels.DeleteClip(id);
    if (r.Outcome == ClipRemovalOutcome.Deleted) app.Services.GetRequiredService<AuditService>()
        .Write(0, "CLIP_DELETED", long.Parse(me.FindFirst("sub")!.Value), id, r.Detail);
    return r.Outcome switch
    {
        ClipRemovalOutcome.Deleted => Results.NoContent(),
        ClipRemovalOutcome.NotFound => Results.NotFound(),
        _ => Results.Problem(r.Detail, statusCode: StatusCodes.Status409Conflict),
    };
}).RequireAuthorization("admin");

app.MapGet("/api/ndi/sources", (ChannelManager cm, NdiService ndi, int? controllerNodeId) =>
{
    var activeChannels = cm.Snapshot(controllerNodeId);
    var sources = ndi.Sources().Select(s =>
    {
        AuthorizedChannelInfo? channel = NodeScopedChannels.OwnerOf(s.Name, activeChannels);
        bool authorized = channel is not null;
        string safeName = authorized ? s.Name : string.Empty;
        return new
        {
            name = safeName, full = s.FullName, owner = channel?.Name ?? "",
        };
    }).ToArray();
    return Results.Ok(sources);
}).RequireAuthorization("viewer");

app.MapGet("/api/test-pattern", GetTestPattern).RequireAuthorization("viewer");
app.MapPost("/api/test-pattern", SetTestPattern).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/fill", SetChannelFill).RequireAuthorization("admin");
app.MapPost("/api/channels/{n:int}/freeze", FreezeChannel).RequireAuthorization("admin");
app.MapPost("/api/channels/{n:int}/fill-ndi", SetChannelNdiFill).RequireAuthorization("admin");
app.MapPost("/api/channels/{n:int}/build", BuildChannel).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/rollout", RolloutChannel).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/dump", DumpChannel).RequireAuthorization("operator");

// Video encoders.
app.MapGet("/api/video-encoders", ListVideoEncoders).RequireAuthorization("viewer");
app.MapPost("/api/video-encoders", CreateVideoEncoder).RequireAuthorization("admin");
app.MapGet("/api/video-encoders/{id:int}", GetVideoEncoder).RequireAuthorization("viewer");
app.MapGet("/api/video-encoders/{id:int}/config", GetVideoEncoderConfig).RequireAuthorization("admin");
app.MapGet("/api/video-encoders/{id:int}/data-inputs", GetVideoEncoderDataInputs).RequireAuthorization("viewer");
app.MapPut("/api/video-encoders/{id:int}/config", UpdateVideoEncoderConfig).RequireAuthorization("admin");
app.MapDelete("/api/video-encoders/{id:int}", DeleteVideoEncoder).RequireAuthorization("admin");
app.MapPost("/api/video-encoders/{id:int}/enable", EnableVideoEncoder).RequireAuthorization("admin");
app.MapPut("/api/video-encoders/{id:int}/audio-processing", SetVideoEncoderAudioProcessing).RequireAuthorization("operator");
app.MapGet("/api/video-encoders/{id:int}/preview", GetVideoEncoderPreview).RequireAuthorization("viewer");
app.MapPost("/api/video-encoders/{id:int}/license", LicenseVideoEncoder).RequireAuthorization("admin");
app.MapPost("/api/channels/{n:int}/delay-license", LicenseChannelDelay).RequireAuthorization("admin");

// Audio encoders.
app.MapGet("/api/audio-encoders", ListAudioEncoders).RequireAuthorization("viewer");
app.MapPost("/api/audio-encoders", CreateAudioEncoder).RequireAuthorization("admin");
app.MapGet("/api/audio-encoders/codec-profiles", GetAudioCodecProfiles).RequireAuthorization("viewer");
app.MapGet("/api/audio-encoders/{id:int}", GetAudioEncoder).RequireAuthorization("admin");
app.MapPut("/api/audio-encoders/{id:int}", UpdateAudioEncoder).RequireAuthorization("admin");
app.MapGet("/api/audio-encoders/{id:int}/data-inputs", GetAudioEncoderDataInputs).RequireAuthorization("viewer");
app.MapDelete("/api/audio-encoders/{id:int}", DeleteAudioEncoder).RequireAuthorization("admin");
app.MapPost("/api/audio-encoders/{id:int}/enable", EnableAudioEncoder).RequireAuthorization("admin");
app.MapPost("/api/audio-encoders/{id:int}/license", LicenseAudioEncoder).RequireAuthorization("admin");
app.MapGet("/api/audio-encoders/{id:int}/status", GetAudioEncoderStatus).RequireAuthorization("viewer");
app.MapGet("/api/audio-encoders/{id:int}/meter", GetAudioEncoderMeter).RequireAuthorization("viewer");
app.MapPut("/api/audio-encoders/{id:int}/audio-processing", SetAudioEncoderAudioProcessing).RequireAuthorization("operator");
app.MapPost("/api/audio-encoders/{id:int}/cue", CueAudioEncoder).RequireAuthorization("operator");

// Audio decoders.
app.MapGet("/api/audio-decoders", ListAudioDecoders).RequireAuthorization("viewer");
app.MapPost("/api/audio-decoders", CreateAudioDecoder).RequireAuthorization("admin");
app.MapGet("/api/audio-decoders/{id:int}", GetAudioDecoder).RequireAuthorization("viewer");
app.MapGet("/api/audio-decoders/{id:int}/data-outputs", GetAudioDecoderDataOutputs).RequireAuthorization("viewer");
app.MapPut("/api/audio-decoders/{id:int}", UpdateAudioDecoder).RequireAuthorization("admin");
app.MapDelete("/api/audio-decoders/{id:int}", DeleteAudioDecoder).RequireAuthorization("admin");
app.MapPost("/api/audio-decoders/{id:int}/enable", EnableAudioDecoder).RequireAuthorization("admin");
app.MapPost("/api/audio-decoders/{id:int}/license", LicenseAudioDecoder).RequireAuthorization("admin");
app.MapGet("/api/audio-decoders/{id:int}/status", GetAudioDecoderStatus).RequireAuthorization("viewer");
app.MapGet("/api/audio-decoders/{id:int}/meter", GetAudioDecoderMeter).RequireAuthorization("viewer");
app.MapPut("/api/audio-decoders/{id:int}/audio-processing", SetAudioDecoderAudioProcessing).RequireAuthorization("operator");

// Video decoders.
app.MapGet("/api/video-decoders", ListVideoDecoders).RequireAuthorization("viewer");
app.MapPost("/api/video-decoders", CreateVideoDecoder).RequireAuthorization("admin");
app.MapGet("/api/video-decoders/{id:int}", GetVideoDecoder).RequireAuthorization("viewer");
app.MapGet("/api/video-decoders/{id:int}/data-outputs", GetVideoDecoderDataOutputs).RequireAuthorization("viewer");
app.MapPut("/api/video-decoders/{id:int}", UpdateVideoDecoder).RequireAuthorization("admin");
app.MapDelete("/api/video-decoders/{id:int}", DeleteVideoDecoder).RequireAuthorization("admin");
app.MapPost("/api/video-decoders/{id:int}/enable", EnableVideoDecoder).RequireAuthorization("admin");
app.MapPost("/api/video-decoders/{id:int}/license", LicenseVideoDecoder).RequireAuthorization("admin");
app.MapGet("/api/video-decoders/{id:int}/status", GetVideoDecoderStatus).RequireAuthorization("viewer");
app.MapGet("/api/video-decoders/{id:int}/preview", GetVideoDecoderPreview).RequireAuthorization("viewer");

app.MapGet("/api/fills", () => channels.AvailableFills()).RequireAuthorization("viewer");
app.MapPost("/api/fills", (HttpRequest req, MediaTooling tooling, ClaimsPrincipal me) =>
    SaveMedia(channels.FillsDirectory, "fillvideo", req, tooling, UserId(me), isVideo: true, "Fill video")).RequireAuthorization("admin");
app.MapGet("/api/fills/{id}/preview", (string id) =>
    channels.FillsDirectory is { } directory && FileVcap.TryGetPreview(directory, id) is { } preview
        ? Results.File(preview, "image/jpeg", enableRangeProcessing: false)
        : Results.NotFound()).RequireAuthorization("viewer");
app.MapDelete("/api/fills/{id}", (string id, ClaimsPrincipal me) =>
{
    ClipRemovalResult r = channels.FillsDirectory is not { } directory
        ? new(ClipRemovalOutcome.NotFound, "No fill video directory configured")
        : FileVcap.GetDeletionPlan(directory, id) is { } plan
            ? ClipStore.RemoveContent(plan.Paths, plan.TokenReferenced, plan.DisplayName)
            : new(ClipRemovalOutcome.NotFound, "Fill video was not found");
    if (r.Outcome == ClipRemovalOutcome.Deleted)
        app.Services.GetRequiredService<AuditService>().Write(0, "FILL_DELETED", long.Parse(me.FindFirst("sub")!.Value), id, r.Detail);
    return r.Outcome switch
    {
        ClipRemovalOutcome.Deleted => Results.NoContent(),
        ClipRemovalOutcome.NotFound => Results.NotFound(),
        _ => Results.Problem(r.Detail, statusCode: StatusCodes.Status409Conflict),
    };
}).RequireAuthorization("admin");

// Audio media tokens resolve to captioned APAC under /data/fillsaudio.
app.MapGet("/api/audio-fills", () => channels.AvailableAudioFills()).RequireAuthorization("viewer");
app.MapPost("/api/audio-fills", (HttpRequest req, MediaTooling tooling, ClaimsPrincipal me) =>
    SaveMedia(channels.AudioFillsDirectory, "fillaudio", req, tooling, UserId(me), isVideo: false,
        "Fill audio", VideoFormat.Default60.RawAudioBufferDuration.Seconds)).RequireAuthorization("admin");
app.MapDelete("/api/audio-fills/{id}", (string id, ClaimsPrincipal me) =>
{
    ClipRemovalResult r = channels.AudioFillsDirectory is not { } directory
        ? new(ClipRemovalOutcome.NotFound, "No fill audio directory configured")
        : FileVcap.GetDeletionPlan(directory, id, SmpteCaApacFileCodec.FileExtensions) is { } plan
            ? ClipStore.RemoveContent(plan.Paths, plan.TokenReferenced, plan.DisplayName)
            : new(ClipRemovalOutcome.NotFound, "Fill audio was not found");
    if (r.Outcome == ClipRemovalOutcome.Deleted)
        app.Services.GetRequiredService<AuditService>().Write(0, "AUDIO_FILL_DELETED", long.Parse(me.FindFirst("sub")!.Value), id, r.Detail);
    return r.Outcome switch
    {
        ClipRemovalOutcome.Deleted => Results.NoContent(),
        ClipRemovalOutcome.NotFound => Results.NotFound(),
        _ => Results.Problem(r.Detail, statusCode: StatusCodes.Status409Conflict),
    };
}).RequireAuthorization("admin");

// C18: image-fill episode schedule (persisted; executor added in C18).
app.MapGet("/api/channels/{n:int}/audio-schedule", (int n) =>
    Results.Ok(FillSchedule.Evaluate(channels.GetAudioFillSchedule(n), DateTimeOffset.Now))).RequireAuthorization("viewer");
app.MapPost("/api/channels/{n:int}/audio-schedule", (int n, Airlock.Control.AudioFillScheduleDoc doc, ClaimsPrincipal me) => SaveAndAudit(db.SaveAudioFillScheduleDraft(n, doc), "AUDIO_SCHEDULE_CHANGED", n, doc.Id, me)).RequireAuthorization("operator");
app.MapDelete("/api/channels/{n:int}/audio-schedule/{id}", (int n, string id, ClaimsPrincipal me) => DeleteAndAudit(db.DeleteAudioFillScheduleDraft(n, id), "AUDIO_SCHEDULE_DELETED", n, id, me)).RequireAuthorization("operator");
app.MapGet("/api/channels/{n:int}/fill-schedule", (int n) =>
    Results.Ok(FillSchedule.Evaluate(channels.GetFillSchedule(n), DateTimeOffset.Now))).RequireAuthorization("viewer");
app.MapPost("/api/channels/{n:int}/fill-schedule", (int n, Airlock.Control.VideoFillScheduleDoc doc, ClaimsPrincipal me) => SaveAndAudit(db.SaveVideoFillScheduleDraft(n, doc), "FILL_SCHEDULE_CHANGED", n, doc.Id, me)).RequireAuthorization("operator");
app.MapDelete("/api/channels/{n:int}/fill-schedule/{id}", (int n, string id, ClaimsPrincipal me) => DeleteAndAudit(db.DeleteVideoFillScheduleDraft(n, id), "FILL_SCHEDULE_DELETED", n, id, me)).RequireAuthorization("operator");
app.MapGet("/api/channels/{n:int}/censor-schedule", (int n) =>
    Results.Ok(FrameCensorSchedule.Evaluate(channels.GetCensorSchedule(n), DateTimeOffset.Now))).RequireAuthorization("viewer");
app.MapPost("/api/channels/{n:int}/censor-schedule", (int n, Airlock.Control.CensorScheduleDoc doc, ClaimsPrincipal me) => SaveAndAudit(db.SaveCensorScheduleDraft(n, doc), "CENSOR_SCHEDULE_CHANGED", n, doc.Id, me)).RequireAuthorization("operator");
app.MapDelete("/api/channels/{n:int}/censor-schedule/{id}", (int n, string id, ClaimsPrincipal me) => DeleteAndAudit(db.DeleteCensorScheduleDraft(n, id), "CENSOR_SCHEDULE_DELETED", n, id, me)).RequireAuthorization("operator");

// ADR-010 M5: resolved machine hardware identity, for the server-detail page
// (channel refs name a physical card, not a raw index). Probe results are
// cached; safe to call repeatedly.
app.MapGet("/api/server/status", (ChannelManager cm, MediaTooling tooling) =>
    Results.Ok(cm.GetServerStatus(tooling))).RequireAuthorization("viewer");

// Commercial licence: read status, unlock online or offline.
app.MapGet("/api/license", (LicenseService lic) => Results.Ok(lic.GetStatus())).RequireAuthorization("viewer");
app.MapPost("/api/license/activate", async (LicenseActivateRequest req, LicenseService lic, ClaimsPrincipal me) =>
    await lic.ActivateAsync(req.key, UserId(me))).RequireAuthorization("admin");
app.MapPost("/api/license/trial", async (LicenseTrialRequest req, LicenseService lic, ClaimsPrincipal me) =>
    await lic.RequestTrialAsync(req.email, UserId(me))).RequireAuthorization("admin");
app.MapPost("/api/license/deactivate", async (LicenseService lic, ClaimsPrincipal me) =>
    await lic.DeactivateAsync(UserId(me))).RequireAuthorization("admin");

// Backup: consistent SQLite snapshot of the whole config (VACUUM INTO), downloaded whole.
app.MapGet("/api/server/backup", (ClaimsPrincipal me) =>
{
    string dir = Path.Combine(Path.GetTempPath(), "airlock-backup-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    string tmp = Path.Combine(dir, "airlock-control.db");
    try
    {
        app.Services.GetRequiredService<Db>().WriteBackupTo(tmp);
        audit.Write(channel: 0, action: "BACKUP_DOWNLOADED", userId: UserId(me), detail: $"size={new FileInfo(tmp).Length}");
        string name = $"airlock-control-{DateTime.UtcNow:yyyy-MM-dd_HHmmss}.db";
        return Results.File(System.IO.File.ReadAllBytes(tmp), "application/octet-stream", fileDownloadName: name);
    }
    finally
    {
        try { Directory.Delete(dir, true); } catch { /* temp cleanup best-effort */ }
    }
}).RequireAuthorization("admin");

// Restart the whole Airlock process (container-safe: exits via graceful shutdown;
// the orchestrator restarts it). Never reboots the host OS.
app.MapPost("/api/server/restart", (ClaimsPrincipal me) =>
{
    audit.Write(channel: 0, action: "SERVER_RESTART", userId: UserId(me));
    _ = Task.Run(async () => { await Task.Delay(1000).ConfigureAwait(false); Environment.Exit(0); });
    return Results.Ok(new { restarted = true });
}).RequireAuthorization("admin");

// First-run setup wizard (C10). Re-openable while setupComplete=false (C19b).
app.MapPost("/api/setup/complete", (ClaimsPrincipal me) =>
{
    db.MarkSetupComplete();
    audit.Write(channel: 0, action: "SETUP_COMPLETED", userId: UserId(me));
    return Results.Ok(new { setupComplete = true });
}).RequireAuthorization("admin");

app.MapPost("/api/setup/rearm", (ClaimsPrincipal me) =>
{
    db.MarkSetupIncomplete();
    audit.Write(channel: 0, action: "SETUP_REARMED", userId: UserId(me));
    return Results.Ok(new { setupComplete = false });
}).RequireAuthorization("admin");

// #129 system factory reset: back to a pristine install, real restart.
app.MapPost("/api/server/factory-reset", (FactoryResetRequest req, ClaimsPrincipal me) =>
{
    var result = db.FactoryReset(req.Confirm);
    if (result is { Success: true })
    {
        audit.Write(channel: 0, action: "FACTORY_RESET", userId: UserId(me), detail: "to-factory-defaults");
        _ = Task.Run(async () => { await Task.Delay(1000).ConfigureAwait(false); Environment.Exit(0); });
    }
    return result.ToHttpResult();
}).RequireAuthorization("admin");

// Redundancy (#20 phase 3): role/peer/key config + takeover/rejoin actions.
app.MapGet("/api/redundancy", () => Results.Ok(redundancy.GetConfig())).RequireAuthorization("viewer");
app.MapPut("/api/redundancy", (Airlock.Control.Redundancy.UpdateRedundancyRequest req, ClaimsPrincipal me) =>
    redundancy.Configure(req, UserId(me)) is { Success: true } r
        ? Results.Ok(new { saved = true, restartNotice = r.RestartNotice })
        : Results.Problem(r.Error ?? "Failed to configure redundancy")).RequireAuthorization("admin");
app.MapPost("/api/redundancy/regenerate-key", (ClaimsPrincipal me) =>
{
    return redundancy.RegenerateKey(UserId(me)).ToOk(_ => new { key = redundancy.GetConfig().Key });
}).RequireAuthorization("admin");
app.MapPost("/api/redundancy/takeover", async (ClaimsPrincipal me) =>
    await redundancy.TakeoverAsync(UserId(me)).ConfigureAwait(false) is { Success: true } r
        ? Results.Ok(new { role = r.Value!.ToString().ToLowerInvariant() })
        : Results.Problem(r.Error ?? "Takeover failed")).RequireAuthorization("operator");
app.MapPost("/api/redundancy/rejoin", async (ClaimsPrincipal me) =>
    await redundancy.RejoinAsync(UserId(me)).ConfigureAwait(false) is { Success: true } r
        ? Results.Ok(new { role = r.Value!.ToString().ToLowerInvariant() })
        : Results.Problem(r.Error ?? "Rejoin failed")).RequireAuthorization("operator");
app.MapGet("/api/redundancy/children", () => Results.Ok(redundancy.GetChildren())).RequireAuthorization("viewer");

// C3 media-container media sync (#78): serve the standby its media relationships
// verbatim + derived effect-tick token, over the same authenticated wss as ConfigSync.
// Bearer is the SHARED HMAC secret; same gate as the /ws/sync WebSocket.
app.MapGet("/api/sync/media/{kind}/{id}/{file}", (string kind, string id, string file, HttpContext http, MediaSyncService ms) =>
{
    string? bearer = http.Request.Headers.Authorization.FirstOrDefault()?.Replace("Bearer ", "",
        StringComparison.OrdinalIgnoreCase);
    if (!AuthService.VerifySecretHmac(bearer ?? "", ms.SyncSecretForAuth()))
        return Results.Unauthorized();
    string rel = file.Replace('/', Path.DirectorySeparatorChar);
    if (rel.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(rel))
        return Results.BadRequest();
    // Media-container media sync is split-3 only. The global sync audio/video
    // directories remain as the published playout mount inside the container.
    var (baseDir, subdir) = kind switch
    {
        "fillvideo" => (ms.GetPublishedMediaBase(), Db.MediaContainerFillsSubdirectory),
        "slate" => (ms.GetPublishedMediaBase(), Db.MediaContainerSlatesSubdirectory),
        "fillaudio" => (ms.GetPublishedMediaBase(), Db.MediaContainerFillsAudioSubdirectory),
        _ => (null, ""),
    };
    if (baseDir is null || !int.TryParse(id, out int c))
        return Results.BadRequest();
    string path = Path.Combine(baseDir, c.ToString("000000000"), subdir, rel);
    if (!System.IO.File.Exists(path))
        return Results.NotFound();
    return Results.File(path, "application/octet-stream", enableRangeProcessing: false);
}).AllowAnonymous();

// #168 Stream Triggering (templates): CRUD + C13 a/b execution.
app.MapGet("/api/trigger-templates", () => Results.Ok(db.GetTriggerTemplates())).RequireAuthorization("viewer");
app.MapPost("/api/trigger-templates", (Airlock.Control.TriggerTemplateDoc doc, ClaimsPrincipal me) =>
{
    string? problem = TriggerValidator.Validate(doc);
    return problem is not null
        ? Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: problem)
        : Results.Ok(db.SaveTriggerTemplate(doc));
}).RequireAuthorization("admin");
app.MapDelete("/api/trigger-templates/{id}", (string id, ClaimsPrincipal me) =>
    db.DeleteTriggerTemplate(id).IsSuccess ? Results.Ok() : Results.NotFound()).RequireAuthorization("admin");

// #99: machine API clients (manifest  card 2). Secret generated once.
app.MapGet("/api/api-clients", (ApiClientService svc) => Results.Ok(svc.GetAll())).RequireAuthorization("admin");
app.MapPost("/api/api-clients", (CreateApiClientRequest req, ApiClientService svc, ClaimsPrincipal me) =>
{
    return svc.Create(req.Name, req.Role, UserId(me)).ToHttpResult();
}).RequireAuthorization("admin");
app.MapPost("/api/api-clients/{id}/enabled", (string id, EnabledRequest req, ApiClientService svc, ClaimsPrincipal me) =>
    svc.SetEnabled(id, req.Enabled, UserId(me)) ? Results.Ok() : Results.NotFound()).RequireAuthorization("admin");
app.MapDelete("/api/api-clients/{id}", (string id, ApiClientService svc, ClaimsPrincipal me) =>
    svc.Delete(id, UserId(me)) ? Results.Ok() : Results.NotFound()).RequireAuthorization("admin");

// #198 Embedded Controller Playout Surface (beta, opt-in). Console is
// HTTP; the port runs its own static server (app-control contract
// plane only; no media loopback).
app.MapGet("/api/panel/tokens", (PanelTokenService svc) => Results.Ok(svc.List())).RequireAuthorization("admin");
app.MapPost("/api/panel/tokens", (CreatePanelTokenRequest req, PanelTokenService svc, ClaimsPrincipal me) =>
{
    (_, string? error) = svc.Create(req.Username, req.Password, req.Channels, req.Tape ?? [], UserId(me));
    return Results.Ok(new { ok = true, error });
}).RequireAuthorization("admin");
app.MapPost("/api/panel/tokens/{id}/enabled", (string id, EnabledRequest req, PanelTokenService svc, ClaimsPrincipal me) =>
    svc.SetEnabled(id, req.Enabled, UserId(me)) ? Results.Ok() : Results.NotFound()).RequireAuthorization("admin");
app.MapDelete("/api/panel/tokens/{id}", (string id, PanelTokenService svc, ClaimsPrincipal me) =>
    svc.Delete(id, UserId(me)) ? Results.Ok() : Results.NotFound()).RequireAuthorization("admin");
app.MapGet("/api/panel/status", (PanelControlService panelControl) => Results.Ok(new
{
    port = panelControl.SecurePort,
    running = panelControl.IsRunning,
    activeSessions = panelControl.ActiveSessions,
})).RequireAuthorization("admin");

// #93 front-end audit search (paged).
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

// C20c SNMP management enrichment: the read-only management information base.
app.MapGet("/api/snmp/mib", () => Results.Ok(AirlockMib.Definitions)).RequireAuthorization("viewer");

app.MapPost("/api/channels/{n:int}/dev/source", PresentDevSource).RequireAuthorization("admin");

// Stats: reset accumulators (#108). Video reset also clears event logs.
app.MapPost("/api/channels/{n:int}/stats/reset", async (int n, AudioDelayService delays, ClaimsPrincipal me) =>
{
    ChannelCommandGate.Outcome gate = commandGate.Enqueue(n, CommandKind.ResetStats);
    if (!gate.Accepted)
        return Results.Conflict(new { error = Describe(gate.Rejection) });
    long id = long.Parse(me.FindFirst("sub")!.Value);
    long authoritativeId = await delays.AllocateActivationIdAsync(n).ConfigureAwait(false);
    delays.ApplyCachedActivationId(n, authoritativeId);
    channels.QueueAuthoritativeActivationId(n, authoritativeId);
    audit.Write(n, "STATS_RESET", id, "EVENT");
    return Results.Ok(new { channel = n, command = "resetstats", status = "queued" });
}).RequireAuthorization("operator");
app.MapPost("/api/server/failback", Failback).RequireAuthorization("operator");
app.MapPost("/api/video-encoders/{id:int}/stats/reset", async (int id, EncodeService svc, ClaimsPrincipal me) =>
{
    long uid = long.Parse(me.FindFirst("sub")!.Value);
    EncodeService.ResetResult r = await svc.ResetStatsAsync(id);
    if (r.IsSuccess) audit.Write(0, "STATS_RESET", uid, $"{id} video");
    return r.ToHttpResult();
}).RequireAuthorization("operator");
app.MapPost("/api/audio-encoders/{id:int}/stats/reset", async (int id, AudioEncodeService svc, ClaimsPrincipal me) =>
{
    long uid = long.Parse(me.FindFirst("sub")!.Value);
    EncodeService.ResetResult r = await svc.ResetStatsAsync(id);
    if (r.IsSuccess) audit.Write(0, "STATS_RESET", uid, $"{id} audio");
    return r.ToHttpResult();
}).RequireAuthorization("operator");
app.MapPost("/api/audio-decoders/{id:int}/stats/reset", async (int id, AudioDecodeService svc, ClaimsPrincipal me) =>
{
    long uid = long.Parse(me.FindFirst("sub")!.Value);
    AudioDecodeResetResult r = await svc.ResetStatsAsync(id);
    if (r.IsSuccess) audit.Write(0, "STATS_RESET", uid, $"{id} audiodecoder");
    return r.ToHttpResult();
}).RequireAuthorization("operator");
app.MapPost("/api/video-decoders/{id:int}/stats/reset", async (int id, VideoDecodeService svc, ClaimsPrincipal me) =>
{
    long uid = long.Parse(me.FindFirst("sub")!.Value);
    VideoDecodeResetResult r = await svc.ResetStatsAsync(id);
    if (r.IsSuccess) audit.Write(0, "STATS_RESET", uid, $"{id} videodecoder");
    return r.ToHttpResult();
}).RequireAuthorization("operator");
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

// C20d production metrics (counters + pipeline-depth gauge, Prometheus text).
app.MapGet("/api/metrics", () => Results.Text(MetricsService.Render(),
    "text/plain; version=0.0.4", System.Text.Encoding.UTF8)).RequireAuthorization("viewer");

// App-owned tap metering (QUEUE-078 / ADR-022). Latest tap-point-truth peak
// event per node-owned channel-local audio stream; main parity only, no
// per-card kept out of the operational endpoints.
app.MapGet("/api/channels/{n:int}/meter/{tap}", (int n, string tap, AudioDelayService delays) =>
    tap.Equals("main", StringComparison.OrdinalIgnoreCase) && delays.GetKind(n) == ChannelKind.Audio
        ? Results.Ok(delays.GetAudioPeaks(n))
        : Results.NotFound()).RequireAuthorization("viewer");

// Video aux tracks on one card (QUEUE-080 item 3 / #129 M3). The standalone
// high-rate meter WebSocket was removed; peaks stream inside the consolidated
// per-channel telemetry frame (TelemetryHub). Coverage stays app-owned (ADR-022); removed per-audio-channel
// route reads the command core's latest peak event and decays to the -120 floor while idle.
app.MapGet("/api/channels/{n:int}/aux-meters", (int n) =>
    channels.GetInput(n) is null ? Results.NotFound() : Results.Ok(channels.GetAuxLevels(n))
).RequireAuthorization("viewer");

// Web preview streamer (C18): named endpoints on the three tap points.
// Remote monitoring is admin-gated; the control-node local guard admits
// exactly loopback callers whose resolved node is the primary power-up
// node (ADR-023 / ADR-026). WebSocket endpoints split their second
// segment via MapPreviewWebSocket.
app.Map("/ws/preview/{n:int}/{tap}", static (HttpContext http, int n, string tap, PreviewHub hub) =>
    http.Request.MapPreviewWebSocket(n, tap, hub)).RequireAuthorization("viewer");

// Audio stream preview (#30): compressed ADTS AAC-LC, not raw PCM.
app.Map("/ws/audio/{n:int}/{tap}", static (HttpContext http, int n, string tap, AudioStreamHub hub) =>
    http.Request.MapPreviewWebSocket(n, tap, hub)).RequireAuthorization("viewer");

app.Map("/ws/audio-encoders/{id:int}", static (HttpContext http, int id, AudioStreamHub hub) =>
    http.Request.MapPreviewWebSocket(AudioEncodeService.MonitorKeyBase + id, hub)).RequireAuthorization("viewer");

app.Map("/ws/audio-decoders/{id:int}", static (HttpContext http, int id, AudioStreamHub hub) =>
    http.Request.MapPreviewWebSocket(AudioDecodeService.MonitorKeyBase + id, hub)).RequireAuthorization("viewer");

app.Map("/ws/telemetry", ServeTelemetrySocket).RequireAuthorization("viewer");

app.MapGet("/api/channels/{n:int}/audio", (int n, AudioDelayService svc) =>
    Results.FileStream(svc.PreviewStream(n), "audio/aac", enableRangeProcessing: false)
).RequireAuthorization("viewer");
app.MapGet("/api/audio-channels", ListAudioChannels).RequireAuthorization("viewer");

// Low-latency system network-interface discovery. This intentionally does not
// inspect AES67 devices: DNS-SD/SAP under Docker host networking can add
// several seconds and is not what "Refresh interfaces" promises.
app.MapGet("/api/audio/devices", () => Results.Ok(new
{
    devices = NetworkAudioDeviceProvider.Enumerate(),
})).RequireAuthorization("viewer");

// Enumerate channels from SAP metadata only. Opening/probing here would ask the
// local AES67 receiver to subscribe to the source and can destabilise active
// monitoring when the panel opens the picker.
app.MapGet("/api/audio/devices/{name}/channels", async (string name, AudioDelayService svc) =>
{
    if (string.IsNullOrWhiteSpace(name) || name.Contains('/') || name.Contains('\\'))
        return Results.BadRequest(new { error = "Choose an audio interface first." });

    try
    {
        var cacheEnabled = DiscoveryCachePolicy.CacheEnabled(svc.GetConfig().EnableSourceCache);
        var devices = cacheEnabled ? await svc.DevicesAsync() : await svc.ProbeDevicesAsync();
        var selected = NetworkAudioDeviceProvider.FindSelection(devices, name);
        return Results.Ok(new
        {
            device = selected?.Id ?? name.Trim(),
            inputCount = selected?.InputCount ?? 2,
            resolved = selected is not null,
            cacheEnabled,
            enumerationDeferred = !cacheEnabled,
            note = cacheEnabled
                ? null
                : "Start the per-channel AES67 media stream (tap Monitor) on the receiving channel to enable channel discovery. Channel 1/2 defaults apply."
        });
    }
    catch (Exception ex)
    {
        return Results.Problem(title: "Could not discover audio interface channels",
            detail: ex.Message, statusCode: StatusCodes.Status502BadGateway);
    }
}).RequireAuthorization("viewer");

// Audio I/O, AES67 and Livewire clock.
app.MapGet("/api/audio-io", ListAudioIo).RequireAuthorization("viewer");
app.MapGet("/api/audio-io/{id}/monitor", MonitorAudioIo).RequireAuthorization("viewer");
app.MapGet("/api/aes67/sources", ListAes67Sources).RequireAuthorization("viewer");
app.MapGet("/api/livewire/clock", GetLivewireClock).RequireAuthorization("viewer");
app.MapGet("/api/aes67/sync", GetAes67Sync).RequireAuthorization("viewer");
app.MapPost("/api/audio-io", CreateAudioIo).RequireAuthorization("admin");
app.MapPut("/api/audio-io/{id}", UpdateAudioIo).RequireAuthorization("admin");
app.MapDelete("/api/audio-io/{id}", DeleteAudioIo).RequireAuthorization("admin");
app.MapPut("/api/channels/{n:int}/audio-config", UpdateChannelAudioConfig).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/audio/enabled", SetChannelAudioEnabled).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/audio/{action}", RunChannelAudioAction).RequireAuthorization("operator");
app.MapPost("/api/channels/{n:int}/trigger", TriggerChannel).RequireAuthorization("operator");

app.MapGet("/api/alarms/history", (int? channel, int? code, int? limit, AuditService audit) =>
    Results.Ok(audit.GetAlarmHistory(channel, code, limit, app.Lifetime.ApplicationStopped))
).RequireAuthorization("viewer");

app.MapGet("/api/alarms", (AlarmSnapshotProvider snapshots, AlarmOverlayService overlay) =>
    Results.Ok(snapshots.Render(overlay))).RequireAuthorization("viewer");
app.MapPost("/api/alarms/ack", (AlarmActionRequest req, AlarmSnapshotProvider snapshots, AlarmOverlayService overlay, ClaimsPrincipal me) =>
{
    long userId = UserId(me);
    if (snapshots.ResolveCurrentState(req) is not { } state)
        return Results.Problem(statusCode: StatusCodes.Status400BadRequest,
            detail: "Invalid alarm identifier, code, scope or state");
    overlay.AcknowledgeCurrent(userId, state);
    audit.Write(0, "ALARM_ACKNOWLEDGED", userId, detail: $"{state.AlarmId}/{state.Code}");
    return Results.Ok();
}).RequireAuthorization("operator");
app.MapPost("/api/alarms/dismiss", (AlarmActionRequest req, AlarmSnapshotProvider snapshots, AlarmOverlayService overlay, ClaimsPrincipal me) =>
{
    long userId = UserId(me);
    if (snapshots.ResolveCurrentState(req) is not { } state)
        return Results.Problem(statusCode: StatusCodes.Status400BadRequest,
            detail: "Invalid alarm identifier, code, scope or state");
    overlay.DismissCurrent(userId, state);
    audit.Write(0, "ALARM_DISMISSED", userId, detail: $"{state.AlarmId}/{state.Code}");
    return Results.Ok();
}).RequireAuthorization("operator");

// C24/C26 users, keys and subscriptions.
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

// ---- #247 (ADR-021 D11): Embedded Controller Script Engine ----
// C13a infra, first concrete consumer: operator-authored Lua automation behind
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
app.MapPost("/api/scripts/{id:int}/run", (int id, ScriptEngineService eng, LicenseService lic, ClaimsPrincipal me) =>
    lic.ScriptingAuthorized(ScriptingLicense.ManualRun) is var auth && !auth.Allowed
        ? Results.Json(new { error = auth.Reason }, statusCode: StatusCodes.Status403Forbidden)
        : eng.RunManual(id, long.Parse(me.FindFirst("sub")!.Value)) is var r && r.ok
            ? Results.Ok(new { handle = r.handle, message = r.message })
            : Results.Problem(statusCode: 404, detail: r.message)).RequireAuthorization("admin");
app.MapPost("/api/scripts/validate", (Airlock.Control.ScriptDoc doc, ScriptService s) =>
    Results.Ok(s.Validate(doc.Language, doc.Source))).RequireAuthorization("admin");
app.MapDelete("/api/scripts/{id:int}", (int id, ScriptService s, ClaimsPrincipal me) =>
    s.Delete(id, ActorName(me)) ? Results.Ok() : Results.NotFound()).RequireAuthorization("admin");

// ---- #223: runtime script variables (roadmap #158 first slice) ----
// UI-minimal this slice: the list endpoint + the editor's picker; set/delete
// stay API-only per scripting.md until an operator asks for the editor UI.
app.MapGet("/api/script-vars", () => Results.Ok(channels.ScriptVarNames())).RequireAuthorization("admin");
app.MapPut("/api/script-vars/{name}", (string name, ScriptVarRequest req, ClaimsPrincipal me) =>
{
    (var claims, string error) = channels.SetScriptVar(name, req.Value);
    if (claims.Count == 0)
        return Results.Problem(error ?? "Failed to set script variable!", statusCode: 400);
    audit.Write(0, "SCRIPTVAR_SET", UserId(me), name);
    return Results.Ok(new { name, channels = claims });
}).RequireAuthorization("admin");
app.MapDelete("/api/script-vars/{name}", (string name, ClaimsPrincipal me) =>
{
    (var owners, string error) = channels.DeleteScriptVar(name);
    if (owners.Count == 0)
        return Results.Problem(error ?? "Failed to delete script variable!", statusCode: 404);
    audit.Write(0, "SCRIPTVAR_DELETED", UserId(me), name);
    return Results.Ok(new { name, channels = owners });
}).RequireAuthorization("admin");

// ---- Web preview SPA + hubs ----
app.MapGet("/panel", () => Results.Content(PanelHtml.Content, "text/html"));
// #105 back-to-console helper: resolve the current operator's own control URL
// from this controller's preview feeders (each preview's ndi_stream_name binds
// to a managed channel / encoder on this very controller; see learning.md
// "machine portal URL" for why there is no stored URL to drift).
app.MapGet("/api/panel-display/snapshot", (EncodeService enc, AudioEncodeService aenc, AudioDecodeService adec, AudioDelayService delay) => Results.Ok(app.Services.GetRequiredService<PanelControlService>().Snapshot()));

// #109 / 2026-06-08 gap closure: proxy one encoder's own local
// /api/previews/{id}/jpeg (auth: reachable from this controller only) as a
// MJPEG stream for the cross-server video previews panel.js renders once
// a cross-server backup registers a remote encoder snapshot here.
// Unlike /ws/preview/{n}/{tap} (a per-channel, authenticated PreviewHub
// WebSocket), encoder previews are served as a single-frame JPEG endpoint
// (PipelineTap is channel-only; see learning.md "video-encoder"), so each
// MJPEG frame is one short-lived HTTP fetch reusing the proven
// RedundancyService.FetchRemoteAsync/AbortRemoteTransfer seam (the same
// abort-on-client-disconnect contract DownloadPreIssueAsync uses) rather
// than building a second WebSocket/HttpClient pair for a still image.
// The video-encoder counterpart to channel preview (mirrors panel-display
// preview/audio-encoder preview, but single JPEG - PipelineTap is the only
// channel stream source, see learning.md "video-encoder").
app.MapGet("/api/panel-display/venc-preview/{id:int}", (int id) =>
    RemotePreviewProxy.VideoEncoder(id, redundancy, app.Lifetime.ApplicationStopping));

app.MapGet("/api/panel-display/preview/{n:int}/{tap}", (int n, string tap, PreviewHub hub) => hub.ServeWebSocket(null, n, tap));

// #135 live script log stream: admin-only WebSocket of every subscribed
// script's log entries (ring backlog sent first), broadcast by the engine
// publish path. The Scripts page subscribes while open.
app.Map("/ws/scripts/log", static (HttpContext http, ScriptLogHub hub) =>
    http.Request.IsWebSocketRequest ? hub.ServeWebSocket(http) : Results.Ok()).RequireAuthorization("admin");

// C9.2 server-to-server config sync (WSS client, PeerConfigSyncService).

app.Map("/ws/sync", async static (HttpContext http, SyncServer srv) =>
    http.Request.IsWebSocketRequest ? await srv.HandleAsync(http) : Results.BadRequest()).AllowAnonymous();

// #239 receiver event console: every inbound connection attempt from a machine
// that is not a configured editable receiver is visible so a caller can be
// added directly from the rejection row instead of via Settings → audit.
app.Map("/ws/receivers/log", static (HttpContext http, DataReceiverLogHub hub) =>
    http.Request.IsWebSocketRequest ? hub.ServeWebSocket(http) : Results.Ok()).RequireAuthorization("viewer");

app.Run();

static void SendProgressToAll(int ch, ChannelNotification n)
{
    if (n.ID != NotifID.MediaProgressStart)
    {
        return;
    }

    MediaProgressStart prg = (MediaProgressStart)n;
    Serilog.Log.Logger.Information($"VIDEO MOUNT editor time line started: {prg.FrameCount} frames @ {prg.FPS:F2} fps, {prg.BufferSize.TotalSeconds:F2}sec lookbehind");
}

static string Describe(ChannelCommandGate.RejectionReason r) => r switch
{
    ChannelCommandGate.RejectionReason.ServerLocked => "server is locked out; takeover required",
    ChannelCommandGate.RejectionReason.ChannelDisabled => "channel disabled",
    ChannelCommandGate.RejectionReason.ChannelLocked => "channel locked",
    ChannelCommandGate.RejectionReason.QueueFull => "queue full",
    ChannelCommandGate.RejectionReason.QueueClosed => "channel command worker is shutting down",
    _ => "rejected",
};

partial class Program
{
}
