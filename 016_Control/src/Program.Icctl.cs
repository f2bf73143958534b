/*
 * Builds, starts and runs the control-plane web host. Startup reads configuration, sets the
 * runtime-owner environment variable for the life of the process, configures Serilog, registers
 * singletons and hosted services, optionally adds JWT bearer validation, then assembles the
 * middleware pipeline. After Build it resolves Db, ConfigChangeBus, AuditService and ControlServer
 * from the root provider and starts the control server before mapping the admin-only endpoints.
 * Those endpoints share the captured db, audit and bus: each one that changes data writes through
 * Db, records an audit entry, then publishes a topic on the bus. Run blocks until shutdown, and
 * the finally block restores the environment variable and flushes the log.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Airlock.Codec;
using Airlock.Codec.Ndi;
using Airlock.Aes67;
using Airlock.Aes67.Clock;
using Airlock.Control;
using Airlock.Control.AudioTopology;
using Airlock.Control.DataLog;
using Airlock.Control.Group;
using Airlock.Control.Redundancy;
using Airlock.Control.Web;
using Airlock.Ndi.Discovery;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.IdentityModel.Tokens;
using Serilog;

// icctl — control-plane daemon: REST/HTML5 on :8095, TCP :2009.

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
// As a Windows service (sc create / SCM) the default content root is
// C:\WINDOWS\system32, so appsettings.json isn't found and both the web server
// (appsettings.json UseUrls / Kestrel) and the icctl endpoint settings
// (appsettings.json) silently fall back to defaults. Use the exe directory — where
// the service binary and all supporting files live — unless a root is forced.
if (WindowsServiceHelpers.IsWindowsService())
{
    // Runs only under the service control manager, so a console launch keeps the normal console
    // lifetime.
    builder.Host.UseWindowsService(options => options.ServiceName = "icctl");
}

var configPath = AppDataPath.File("icctl-settings.json");
// The bootstrap logger reads the same configuration so messages written before the host is built
// are not lost; UseSerilog below reconfigures it once the service provider exists.
Log.Logger = new LoggerConfiguration().ReadFrom.Configuration(builder.Configuration).CreateBootstrapLogger();

// Defaults to false, and then the license never lowers the log level.
var licenseEnforced = builder.Configuration.GetValue("LicenseEnforced", false);
// A configured LicenseFile path overrides the default file in the app-data directory.
var licenseFile = builder.Configuration["LicenseFile"] ?? AppDataPath.File("airlock-license.json");
var runtimeOwner = builder.Configuration[RuntimeOwner.Key];
// The inherited value is saved so the finally block can put it back when the host exits.
var previousRuntimeOwner = Environment.GetEnvironmentVariable(RuntimeOwner.Key);
// A blank configured value leaves any inherited environment value in place.
if (!string.IsNullOrWhiteSpace(runtimeOwner))
{
    Environment.SetEnvironmentVariable(RuntimeOwner.Key, runtimeOwner);
}
// The try/finally guarantees the environment restore and log flush even if building or running the
// host throws.
try
{
    // This callback runs while the host is built, so the LicenseContext singleton registered
    // further down is already available here.
    builder.Host.UseSerilog((ctx, services, cfg) =>
    {
        var license = services.GetRequiredService<LicenseContext>();
        cfg.ReadFrom.Configuration(ctx.Configuration);
        // Optional file sink; the console sink comes from Serilog:WriteTo in appsettings.json.
        // | in the path -> one rolling file per redundancy unit (<unit>-2026-..log); the unit
        // names the file at each roll, independent of the process-start environment variable.
        var logFile = Environment.GetEnvironmentVariable("AIRLOCK_LOG_FILE");
        // With no AIRLOCK_LOG_FILE only the sinks from configuration are used.
        if (!string.IsNullOrEmpty(logFile))
        {
            if (logFile.Contains('|'))
            {
                // ControlServer.ActiveUnit is read for every event, and each distinct value gets
                // its own file sink with the marker replaced. For example, "logs/|.log" with unit
                // "A" writes to "logs/A.log", and Serilog adds the day to the name. The limit of 0
                // keeps no sink open between events, and shared lets several writers append to the
                // same file.
                cfg.WriteTo.Map(
                    _ => ControlServer.ActiveUnit,
                    (unit, sink) => sink.File(
                        logFile.Replace("|", unit, StringComparison.Ordinal),
                        outputTemplate: WindowsServiceHelpers.Win32Service.LogTemplate,
                        rollingInterval: RollingInterval.Day,
                        shared: true),
                    sinkMapCountLimit: 0);
            }
            else
            {
                // A path without the marker gets a single daily-rolling file that is not shared.
                cfg.WriteTo.File(logFile, outputTemplate: WindowsServiceHelpers.Win32Service.LogTemplate,
                    rollingInterval: RollingInterval.Day);
            }
        }
        // Both conditions must hold; in that case Information and Debug events are dropped,
        // including request logging.
        if (licenseEnforced && !license.LogsUnlocked)
        {
            cfg.MinimumLevel.Warning();
        }
    });

    // Removes the Server response header.
    builder.WebHost.ConfigureKestrel(a => a.AddServerHeader = false);
    var webPort = builder.Configuration.GetValue("WebPort", 8095);
    builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? $"http://0.0.0.0:{webPort}");
    // Must run before anything constructs AirlockDb (which runs MigrateLegacyData) —
    // in particular Db/RedundancyController each build AirlockDb against the real path.
    AppDataPath.RedirectLiteDbEnvironment();

// Created eagerly with the resolved license path, and the same instance is handed to every
// consumer.
builder.Services.AddSingleton(new LicenseContext(licenseFile));
builder.Services.AddSingleton<Db>();
builder.Services.AddSingleton<NdiService>();
builder.Services.AddSingleton<AudioEndpoints>();
builder.Services.AddSingleton<VisualizerService>();
builder.Services.AddSingleton<StreamGuard>();
builder.Services.AddHttpClient<AiService>();
// The named "macro" client replaces the factory's default primary handler with a plain
// HttpClientHandler.
builder.Services.AddHttpClient("macro")
    .ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.HttpClientHandler());
builder.Services.AddSingleton<ControlServer>();
builder.Services.AddSingleton<AudioSource>();
builder.Services.AddSingleton<Channels>();
builder.Services.AddSingleton<ScheduledEvents>();
builder.Services.AddSingleton<MacroRunner>();
builder.Services.AddSingleton<Airlock.Control.Macro.VariableEngine>();
builder.Services.AddSingleton<Airlock.Control.Macro.StreamMetrics>();
builder.Services.AddSingleton<UserStore>();
builder.Services.AddSingleton<DataLogService>();
builder.Services.AddSingleton<AlertMailer>();
builder.Services.AddSingleton<AlarmNotificationService>();
builder.Services.AddSingleton<AuditNotificationService>();
builder.Services.AddSingleton<AuditService>();
builder.Services.AddSingleton<ConfigChangeBus>();
builder.Services.AddSingleton<GroupSyncManager>();
builder.Services.AddSingleton<SnmpService>();
builder.Services.AddSingleton<PanelService>();
builder.Services.AddSingleton<AudioCoreSync>();
builder.Services.AddSingleton<DiskStatisticsService>();
// Network statistics: the time-series/statistics service manager. Engines
// resolve the deferred source in StartAsync (like DataLog), so declaration order is safe.
builder.Services.AddSingleton<IStatisticsSink>(sp =>
{
    // Options come from the configuration section first; SelfId is filled in only when it is left
    // blank.
    var opts = new StatisticsServiceOptions();
    builder.Configuration.GetSection(StatisticsServiceOptions.Section).Bind(opts);
    if (string.IsNullOrWhiteSpace(opts.SelfId))
    {
        opts.SelfId = Db.GetOrCreateDeviceGuid(sp.GetRequiredService<IConfiguration>(), AppDataPath.File("icctl-settings.json"));
    }
    // The AirlockDb and NdiService factories defer resolution until the statistics service calls
    // them. The logIdentity and unit values read ControlServer.ActiveUnit once, when this factory
    // first runs, unlike the log file map, which reads it per event.
    return new StatisticsService(
        () => sp.GetRequiredService<AirlockDb>(),
        () => sp.GetRequiredService<NdiService>(),
        opts,
        sampleSource: () =>
        {
            // AudioSource is resolved on every sample. Each missing sender, receiver or endpoint
            // yields a null field rather than an exception.
            var audio = sp.GetRequiredService<AudioSource>();
            var io = audio.Io;
            var tx = audio.NdiSender;
            var rx = audio.NdiReceiver;
            var e = io.CaptureEndpoint;
            var p = io.PlaybackEndpoint;
            return new StatisticsSample
            {
                Audio = io.Statistics,
                Ndi = new NdiVitalsSample(
                    Tx: tx is null ? null : tx.GetVideoConnections(),
                    Rx: rx is null ? null : rx.GetVideoPerformance(),
                    Capture: e is null ? null : e.Statistics(),
                    Playback: p is null ? null : p.Statistics()),
                Streaming = audio.Codec.Streaming.Status,
                Extra = [new KeyValuePair<string, string?>("engine.state", io.State.ToString())],
            };
        },
        logIdentity: $"icctl redundancy unit {ControlServer.ActiveUnit}",
        ownerKind: "icctl",
        unit: ControlServer.ActiveUnit);
});
// Exposes the same StatisticsService instance through a second interface by casting, so no second
// instance is created.
builder.Services.AddSingleton<Airlock.Statistics.IServiceStatistics>(sp =>
    (StatisticsService)sp.GetRequiredService<IStatisticsSink>());
builder.Services.AddSingleton<AddressResolver>();
builder.Services.AddSingleton<LayoutStore>();
builder.Services.AddSingleton<StreamingStore>();
builder.Services.AddSingleton<BackupJobService>();
// Each hosted service forwards to its singleton, so the started instance is the one injected
// elsewhere; the generic host starts them in this registration order and stops them in reverse.
builder.Services.AddHostedService(sp => sp.GetRequiredService<AlarmNotificationService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<AuditNotificationService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<SnmpService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<PanelService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<MacroRunner>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<AudioSource>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<DataLogService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<DiskStatisticsService>());
// Resolves the StatisticsService registered as IStatisticsSink.
builder.Services.AddHostedService(sp => (StatisticsService)sp.GetRequiredService<IStatisticsSink>());
builder.Services.AddSingleton<WsHub>();
builder.Services.AddSignalR();

// Bearer validation (idhub). JWKS discovery is fetched from the configured
// authority; signing-key caching/rotation follows the library defaults.
var authority = builder.Configuration["Auth:Authority"];
// JWT bearer validation is configured only when Auth:Authority is set.
if (!string.IsNullOrWhiteSpace(authority))
{
    builder.Services.AddAuthentication().AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, o =>
    {
        o.Authority = authority;
        // Audience is checked only when Auth:Audience is configured. The issuer falls back to the
        // authority, lifetime is enforced and only RS256 signatures are accepted. For example,
        // with only an Authority set, tokens must have that issuer and an unexpired lifetime, and
        // any audience passes.
        o.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateAudience = builder.Configuration["Auth:Audience"] is not null,
            ValidAudience = builder.Configuration["Auth:Audience"],
            ValidateIssuer = true,
            ValidIssuer = builder.Configuration["Auth:Issuer"] ?? authority,
            ValidateLifetime = true,
            ValidAlgorithms = ["RS256"],
        };
    });
}
else
{
    builder.Services.AddAuthentication(); // no schemes; Admin policy denies everything
}
// The Admin policy requires the AuthConfig.AdminRole role claim on the authenticated user.
builder.Services.AddAuthorization(opt =>
    opt.AddPolicy(AuthConfig.AdminPolicy, p => p.RequireRole(AuthConfig.AdminRole)));
builder.Services.AddControllers().AddJsonOptions(api.JsonDefaults.Configure);

// Responses over HTTPS are never compressed; the custom gzip provider is added to the provider
// list.
builder.Services.AddResponseCompression(o => { o.EnableForHttps = false; o.Providers.Add<Airlock.Control.Web.GzipCompressionProvider>(); });
builder.Services.Configure<Microsoft.AspNetCore.ResponseCompression.GzipCompressionProviderOptions>(
    o => o.Level = System.IO.Compression.CompressionLevel.Optimal);

// The Serilog callback above runs during Build.
var app = builder.Build();
    // Surface module-load failures here so a service that silently exits (or the
    // debugger popping an access violation) leaves a readable reason on stderr.
    Airlock.Ndi.Native.NdiLib.LoadFailure = msg => { Console.Error.WriteLine(msg); Serilog.Log.Error("NDI{load}", msg); };

// Placed first so the logged timing and status cover every later middleware.
app.UseSerilogRequestLogging();
// Registered before static files so those responses can be compressed too.
app.UseResponseCompression();
app.UseHttpsRedirection();
app.UseStaticFiles();
// WebSockets + real client IPs INSIDE authentication, so the auth middleware sees the
// original caller's address (LimitedAccessByNetworkAttribute.AllowedEndpoint must compare
// against remote_endpoint, not the TCP peer / proxy hop).
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });
app.UseForwardedHeaders(new ForwardedHeadersOptions
{
    ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
    KnownNetworks = { new Microsoft.AspNetCore.HttpOverrides.IPNetwork(IPAddress.Loopback, 8) },
});
// Authentication must come before authorization so policies see the validated user.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
// Error status codes without a body are redirected to the site root.
app.UseStatusCodePagesWithRedirects("/");  // history fallback for client-side routes
app.MapFallbackToIndex("index.html");
// The state hub needs only an authenticated user, not the Admin role.
app.MapHub<StateNotifier>("/hub/state").RequireAuthorization();

// Give Db time to initialize before binding the IP control socket (:2006).
var db = app.Services.GetRequiredService<Db>();
var bus = app.Services.GetRequiredService<ConfigChangeBus>(); // touch so hosted services start
var audit = app.Services.GetRequiredService<AuditService>();
// Resolving these from the root provider constructs the singletons now, before Run starts the
// hosted services.
var server = app.Services.GetRequiredService<ControlServer>();
// The stopping token lets the control server end its listener when shutdown begins, and the
// registration below disposes it as well.
server.Start(app.Lifetime.ApplicationStopping);
app.Lifetime.ApplicationStopping.Register(() => server.Dispose());

// Applies a partial update: each non-null field is validated and copied onto the settings from
// db.GetSettings. The first invalid field returns 400 before db.Settings.Upsert, so that request
// writes nothing.
app.MapPost("/api/server-settings", (UpdateSettingsRequest req, ClaimsPrincipal user) =>
{
    var s = db.GetSettings();
    if (req.MaxDelayCapSeconds is { } cap)
    {
        // For example, 0 or 301 is rejected, while 1 through 300 is stored.
        if (cap is < 1 or > 300) return Results.BadRequest(new { error = "maxDelayCapSeconds must be 1..300" });
        s.MaxDelayCapSeconds = cap;
    }
    // An empty string is allowed and stored after trimming.
    if (req.PublicBaseUrl is not null) s.PublicBaseUrl = req.PublicBaseUrl.Trim();
    if (req.PanelDisplayEnabled is { } pd) s.PanelDisplayEnabled = pd;
    if (req.TcpBindAddress is not null)
    {
        // An empty value is stored and means all adapters; anything else must parse with
        // IPAddress.TryParse.
        var bind = req.TcpBindAddress.Trim();
        if (bind.Length > 0 && !IPAddress.TryParse(bind, out _))
            return Results.BadRequest(new { error = "tcpBindAddress must be a local IPv4 address (empty = all adapters)" });
        s.TcpBindAddress = bind;
    }
    if (req.TcpAllowList is not null)
    {
        var list = req.TcpAllowList.Select(a => a.Trim()).Where(a => a.Length > 0).Distinct().ToList();
        foreach (var entry in list)
        {
            if (entry != "*" && entry != "0.0.0.0/0" && !IPAddress.TryParse(entry, out _))
                return Results.BadRequest(new { error = $"tcpAllowList: '{entry}' is not an IP address or wildcard (empty list or '*' = allow all hosts)" });
        }
        s.TcpAllowList = list.ToArray();
    }
    if (req.NdiAdapters is not null)
    {
        // Normalised the same way as the TCP allow list, but no wildcard is accepted.
        var list = req.NdiAdapters.Select(a => a.Trim()).Where(a => a.Length > 0).Distinct().ToList();
        foreach (var entry in list)
            if (!IPAddress.TryParse(entry, out _))
                return Results.BadRequest(new { error = $"ndiAdapters: '{entry}' is not a local IPv4 address (empty list = all adapters)" });
        s.NdiAdapters = list;
    }
    if (req.Ndi is { } nd)
    {
        // The NDI block is created on first use, so the setters below can safely assume s.Ndi is
        // not null.
        var ndi = s.Ndi ??= new NdiSettings();
        // Returns false for any unknown text. null and "default" map to null, which clears the
        // override, and the match is case-sensitive, so "ON" is rejected.
        static bool triParsed(string? v, out bool? value)
        {
            value = v switch { "on" => true, "off" => false, _ => null };
            return v is null or "default" or "on" or "off";
        }
        foreach (var (raw, name, set) in new (string? Raw, string Name, Action<bool?> Set)[]
        {
            (nd.RudpSend, "rudpSend", v => s.Ndi!.RudpSend = v),
            (nd.RudpRecv, "rudpRecv", v => s.Ndi!.RudpRecv = v),
            (nd.TcpSend, "tcpSend", v => s.Ndi!.TcpSend = v),
            (nd.TcpRecv, "tcpRecv", v => s.Ndi!.TcpRecv = v),
            (nd.UnicastSend, "unicastSend", v => s.Ndi!.UnicastSend = v),
            (nd.UnicastRecv, "unicastRecv", v => s.Ndi!.UnicastRecv = v),
            (nd.MulticastSend, "multicastSend", v => s.Ndi!.MulticastSend = v),
            (nd.MulticastRecv, "multicastRecv", v => s.Ndi!.MulticastRecv = v),
        })
        {
            // A null raw value leaves the stored field unchanged, whereas "default" sets it to
            // null.
            if (!triParsed(raw, out var value)) return Results.BadRequest(new { error = $"ndi.{name} must be default | on | off" });
            if (raw is not null) set(value);
        }
        if (nd.MulticastSendTtl is { } ttl)
        {
            if (ttl is < 0 or > 255) return Results.BadRequest(new { error = "ndi.multicastSendTtl must be 0..255 (0 = NDI default)" });
            // 0 is stored as null; for example, 64 is stored as 64 and 0 clears the value.
            s.Ndi.MulticastSendTtl = ttl == 0 ? null : ttl;
        }
        if (nd.MulticastSendNetmask is not null)
        {
            // An empty value after trimming clears the stored netmask.
            var v = nd.MulticastSendNetmask.Trim();
            if (v.Length > 0 && !IPAddress.TryParse(v, out _))
                return Results.BadRequest(new { error = "ndi.multicastSendNetmask must be a netmask like 255.255.0.0 (empty = NDI default)" });
            s.Ndi.MulticastSendNetmask = v;
        }
        if (nd.MulticastSendNetprefix is not null)
        {
            var v = nd.MulticastSendNetprefix.Trim();
            if (v.Length > 0 && !IPAddress.TryParse(v, out _))
                return Results.BadRequest(new { error = "ndi.multicastSendNetprefix must be an address like 239.255.0.0 (empty = NDI default)" });
            s.Ndi.MulticastSendNetprefix = v;
        }
        // Group and discovery strings are trimmed but not validated.
        if (nd.SendGroups is not null) s.Ndi.SendGroups = nd.SendGroups.Trim();
        if (nd.RecvGroups is not null) s.Ndi.RecvGroups = nd.RecvGroups.Trim();
        if (nd.Discovery is not null) s.Ndi.Discovery = nd.Discovery.Trim();
        if (nd.ExtraIps is not null)
        {
            var list = nd.ExtraIps.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
            foreach (var entry in list)
                if (!IPAddress.TryParse(entry, out _))
                    return Results.BadRequest(new { error = $"ndi.extraIps: '{entry}' is not an IP address" });
            s.Ndi.ExtraIps = string.Join(",", list);
        }
        if (nd.MulticastSubnets is not null)
        {
            var list = nd.MulticastSubnets.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
            foreach (var entry in list)
            {
                var p = entry.Split('/');
                if (p.Length != 2 || !IPAddress.TryParse(p[0], out _) || !int.TryParse(p[1], out var pfx) || pfx is < 0 or > 32)
                    return Results.BadRequest(new { error = $"ndi.multicastSubnets: '{entry}' is not CIDR notation (e.g. 239.255.0.0/16)" });
            }
            s.Ndi.MulticastSubnets = list;
        }
        if (nd.AdvancedJson is not null)
        {
            var raw = nd.AdvancedJson.Trim();
            // A parse failure is rejected only when it returns an error message; in every other
            // case the trimmed text is stored.
            if (!NdiConfig.TryParseAdvanced(raw, out _, out var err) && err is not null)
                return Results.BadRequest(new { error = err });
            s.Ndi.AdvancedJson = raw;
        }
    }
    if (req.Aes67Ptp is { } ap)
    {
        var cfg = s.Aes67Ptp ??= new Aes67PtpSettings();
        if (ap.Domain is { } dom)
        {
            // The domain is checked before any PTP field is changed.
            if (dom < 0 || dom > 127) return Results.BadRequest(new { error = "aes67Ptp.domain must be 0..127" });
            s.Aes67Ptp!.Domain = dom;
        }
        // A null Enabled keeps the stored value.
        s.Aes67Ptp!.Enabled = ap.Enabled ?? s.Aes67Ptp.Enabled;
        if (ap.Interface is { } piface) s.Aes67Ptp.Interface = piface.Trim();
    }
    if (req.LivewireClock is { } lc)
    {
        var col = s.LivewireClock ??= new LivewireClockSettings();
        // A null Enabled or Fast keeps the stored value, and the interface is trimmed.
        s.LivewireClock!.Enabled = lc.Enabled ?? s.LivewireClock.Enabled;
        s.LivewireClock.Fast = lc.Fast ?? s.LivewireClock.Fast;
        if (lc.Interface is { } lif) s.LivewireClock.Interface = lif.Trim();
    }
    // A blank directory is ignored, so this endpoint cannot clear it.
    if (!string.IsNullOrWhiteSpace(req.DataLogDirectory)) s.DataLogDirectory = req.DataLogDirectory.Trim();
    // Values outside 1 to 3650 are silently ignored rather than rejected; for example, 0 or 4000
    // leaves the setting as it was.
    if (req.DataLogRetentionDays is { } retention and >= 1 and <= 3650) s.DataLogRetentionDays = retention;
    if (req.Smtp is { } smtp)
    {
        // The security mode is checked, case-sensitively, before any SMTP field changes.
        if (smtp.Security is not (null or "starttls" or "ssl" or "none"))
            return Results.BadRequest(new { error = "smtp.security must be starttls | ssl | none" });
        s.Smtp.Host = smtp.Host?.Trim() ?? s.Smtp.Host;
        // A port outside 1 to 65535 is ignored without an error.
        if (smtp.Port is > 0 and < 65536) s.Smtp.Port = smtp.Port.Value;
        s.Smtp.Security = smtp.Security ?? s.Smtp.Security;
        s.Smtp.AuthEnabled = smtp.AuthEnabled ?? s.Smtp.AuthEnabled;
        s.Smtp.Username = smtp.Username ?? s.Smtp.Username;
        // An empty or missing password keeps the stored one, so a form that omits it does not
        // erase it.
        if (!string.IsNullOrEmpty(smtp.Password)) s.Smtp.Password = smtp.Password;
        s.Smtp.FromAddress = smtp.FromAddress ?? s.Smtp.FromAddress;
        s.Smtp.FromName = smtp.FromName ?? s.Smtp.FromName;
    }
    if (req.Snmp is { } snmp)
    {
        var agent = s.Snmp ??= new SnmpSettings();
        // The port is validated before Enabled is touched.
        if (snmp.Port is { } agentPort and (< 1 or > 65535))
            return Results.BadRequest(new { error = "snmp.port must be 1..65535" });
        s.Snmp!.Enabled = snmp.Enabled ?? s.Snmp.Enabled;
        if (snmp.Port is { } port) s.Snmp.Port = port;
        // A blank read community is ignored, but the write community can be set to an empty
        // string.
        if (!string.IsNullOrWhiteSpace(snmp.ReadCommunity)) s.Snmp.ReadCommunity = snmp.ReadCommunity.Trim();
        if (snmp.BindAddress is not null)
        {
            var bind = snmp.BindAddress.Trim();
            if (bind.Length > 0 && !IPAddress.TryParse(bind, out _))
                return Results.BadRequest(new { error = "snmp.bindAddress must be a local IPv4 address (empty = all adapters)" });
            s.Snmp.BindAddress = bind;
        }
        if (snmp.WriteCommunity is { } writable) s.Snmp.WriteCommunity = writable.Trim();
    }
    if (req.Panel is { } prepl)
    {
        if (prepl.Port is { } ppPort and (< 1 or > 65535))
            return Results.BadRequest(new { error = "panel.port must be 1..65535" });
        if (prepl.Port is { } ppVal)
        {
            // Compared against the TCP control port currently stored in the settings.
            if (ppVal == s.TcpPort)
                return Results.BadRequest(new { error = "panel.port must differ from the TCP control port" });
            s.PanelPort = ppVal;
        }
        s.PanelEnabled = prepl.Enabled ?? s.PanelEnabled;
        if (prepl.BindAddress is not null)
        {
            var bind = prepl.BindAddress.Trim();
            if (bind.Length > 0 && !IPAddress.TryParse(bind, out _))
                return Results.BadRequest(new { error = "panel.bindAddress must be a local IPv4 address (empty = all adapters)" });
            s.PanelBindAddress = bind;
        }
    }
    if (req.AlarmEmail is { } email)
    {
        s.AlarmEmail ??= new AlarmEmailSettings();
        // All three ranges are checked before any value is copied, so one bad value changes none
        // of them.
        if (email.ActiveHoldoffSeconds is { } holdoff and (< 0 or > 600))
            return Results.BadRequest(new { error = "alarmEmail.activeHoldoffSeconds must be 0..600" });
        if (email.RestoredStableSeconds is { } stable and (< 0 or > 3600))
            return Results.BadRequest(new { error = "alarmEmail.restoredStableSeconds must be 0..3600" });
        if (email.CooldownSeconds is { } cooldown and (< 0 or > 86400))
            return Results.BadRequest(new { error = "alarmEmail.cooldownSeconds must be 0..86400" });
        s.AlarmEmail.ActiveHoldoffSeconds = email.ActiveHoldoffSeconds ?? s.AlarmEmail.ActiveHoldoffSeconds;
        s.AlarmEmail.RestoredStableSeconds = email.RestoredStableSeconds ?? s.AlarmEmail.RestoredStableSeconds;
        s.AlarmEmail.CooldownSeconds = email.CooldownSeconds ?? s.AlarmEmail.CooldownSeconds;
    }
    if (req.Ldap is { } ldap)
    {
        s.Ldap ??= new LdapSettings();
        // The security mode is checked before any LDAP field is assigned.
        if (ldap.Security is not (null or "ssl" or "starttls" or "none"))
            return Results.BadRequest(new { error = "ldap.security must be ssl | starttls | none" });
        s.Ldap.Enabled = ldap.Enabled ?? s.Ldap.Enabled;
        s.Ldap.Host = ldap.Host?.Trim() ?? s.Ldap.Host;
        if (ldap.Port is > 0 and < 65536) s.Ldap.Port = ldap.Port.Value;
        s.Ldap.Security = ldap.Security ?? s.Ldap.Security;
        s.Ldap.BindDn = ldap.BindDn ?? s.Ldap.BindDn;
        if (!string.IsNullOrEmpty(ldap.BindPassword)) s.Ldap.BindPassword = ldap.BindPassword;
        s.Ldap.BaseDn = ldap.BaseDn ?? s.Ldap.BaseDn;
        s.Ldap.UserFilter = ldap.UserFilter ?? s.Ldap.UserFilter;
        // When supplied, the mappings replace the stored ones as a whole.
        if (ldap.RoleMappings is not null) s.Ldap.RoleMappings = ldap.RoleMappings;
        // Only these roles are accepted, and an empty string clears the default role.
        if (ldap.DefaultRole is not (null or "" or "admin" or "operator" or "viewer"))
            return Results.BadRequest(new { error = "ldap.defaultRole must be a valid role or empty" });
        s.Ldap.DefaultRole = ldap.DefaultRole ?? s.Ldap.DefaultRole;
    }
    if (req.Oidc is { } oidc)
    {
        s.Oidc ??= new OidcSettings();
        s.Oidc.Enabled = oidc.Enabled ?? s.Oidc.Enabled;
        s.Oidc.Authority = oidc.Authority?.Trim() ?? s.Oidc.Authority;
        s.Oidc.ClientId = oidc.ClientId?.Trim() ?? s.Oidc.ClientId;
        // An empty secret keeps the stored client secret.
        if (!string.IsNullOrEmpty(oidc.ClientSecret)) s.Oidc.ClientSecret = oidc.ClientSecret;
        s.Oidc.Scopes = oidc.Scopes ?? s.Oidc.Scopes;
        s.Oidc.RoleClaim = oidc.RoleClaim ?? s.Oidc.RoleClaim;
        if (oidc.RoleMappings is not null) s.Oidc.RoleMappings = oidc.RoleMappings;
        if (oidc.DefaultRole is not (null or "" or "admin" or "operator" or "viewer"))
            return Results.BadRequest(new { error = "oidc.defaultRole must be a valid role or empty" });
        s.Oidc.DefaultRole = oidc.DefaultRole ?? s.Oidc.DefaultRole;
        s.Oidc.DisplayName = oidc.DisplayName ?? s.Oidc.DisplayName;
    }
    // This runs only after every supplied section has passed validation.
    db.Settings.Upsert(s);
    // The audit detail records only the delay cap and SMTP host, never passwords or secrets.
    audit.Write(0, "SET_SERVER_SETTINGS", "rest", Actor(user), $"{{\"maxDelayCapSeconds\":{s.MaxDelayCapSeconds},\"smtpHost\":\"{s.Smtp.Host}\"}}");
    // Notifies ConfigChangeBus subscribers under the "settings" topic.
    bus.Publish("settings");
    return Results.Accepted();
}).RequireAuthorization(AuthConfig.AdminPolicy);

app.MapPost("/api/server-settings/smtp-test", async (SmtpTestRequest req, AlertMailer mailer, ClaimsPrincipal user) =>
{
    // Requires a non-blank recipient containing '@'.
    if (string.IsNullOrWhiteSpace(req.To) || !req.To.Contains('@'))
        return Results.BadRequest(new { error = "valid recipient required" });
    // A null result means the mail was sent; otherwise it holds the error text, which is both
    // audited and returned with 400.
    var error = await mailer.SendTestAsync(req.To.Trim());
    audit.Write(0, error is null ? "SMTP_TEST_OK" : "SMTP_TEST_FAILED",
        "rest", Actor(user), JsonSerializer.Serialize(new { req.To, error }));
    return error is null ? Results.Ok(new { ok = true }) : Results.BadRequest(new { error });
}).RequireAuthorization(AuthConfig.AdminPolicy);
// Each stored group is returned through the GroupJson projection.
app.MapGet("/api/alert-groups", () => Results.Ok(db.AlertGroups.FindAll().Select(GroupJson)))
    .RequireAuthorization(AuthConfig.AdminPolicy);

app.MapPost("/api/alert-groups", (AlertGroupDoc doc, ClaimsPrincipal user) =>
{
    if (string.IsNullOrWhiteSpace(doc.Name)) return Results.BadRequest(new { error = "name required" });
    // Every category must be a key in AlarmCatalog.CategoryKeys.
    if (doc.AlarmCategories.Any(c => !AlarmCatalog.CategoryKeys.Contains(c)))
        return Results.BadRequest(new { error = "alarmCategories must be a subset of: " + string.Join(", ", AlarmCatalog.CategoryKeys) });
    // A null URL becomes "", which means no webhook.
    doc.WebhookUrl = doc.WebhookUrl?.Trim() ?? "";
    if (doc.WebhookUrl != "" && (!Uri.TryCreate(doc.WebhookUrl, UriKind.Absolute, out var wUri)
        || wUri.Scheme is not ("http" or "https")))
        return Results.BadRequest(new { error = "webhookUrl must be an absolute http(s) URL" });
    // A new id is the first 8 of the GUID's 32 hex digits.
    if (string.IsNullOrWhiteSpace(doc.Id)) doc.Id = Guid.NewGuid().ToString("n")[..8];
    // Emails are trimmed, must contain '@', and are de-duplicated ignoring case, keeping the first
    // spelling.
    doc.Emails = doc.Emails.Select(e => e.Trim()).Where(e => e.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    doc.AlarmCategories = doc.AlarmCategories.Distinct().ToList();
    var existing = db.AlertGroups.FindById(doc.Id);
    // An omitted secret keeps the stored one, so clients can resubmit a group without knowing it.
    if (string.IsNullOrEmpty(doc.WebhookSecret)) doc.WebhookSecret = existing?.WebhookSecret ?? "";
    // Without a webhook URL no secret is kept.
    if (doc.WebhookUrl == "") doc.WebhookSecret = "";
    db.AlertGroups.Upsert(doc);
    // The audit entry records counts and a webhook flag, not the addresses or the secret.
    audit.Write(0, "ALERT_GROUP_UPSERT", "rest", Actor(user),
        $"{{\"id\":\"{doc.Id}\",\"emails\":{doc.Emails.Count},\"alarmCategories\":{doc.AlarmCategories.Count},\"webhook\":{(doc.WebhookUrl != "" ? "true" : "false")}}}");
    bus.Publish("alertGroups");
    return Results.Ok(GroupJson(doc));
}).RequireAuthorization(AuthConfig.AdminPolicy);

// The handler returns 202 whether or not a group had that id.
app.MapDelete("/api/alert-groups/{id}", (string id, ClaimsPrincipal user, Db db, AuditService audit, ConfigChangeBus bus) =>
{
    db.AlertGroups.Delete(id);
    audit.Write(0, "ALERT_GROUP_DELETE", "rest", Actor(user), $"{{\"id\":\"{id}\"}}");
    bus.Publish("alertGroups");
    return Results.Accepted();
}).RequireAuthorization(AuthConfig.AdminPolicy);

    // Blocks until the host shuts down.
    app.Run();
}
finally
{
    // Putting back a null previous value removes the variable.
    Environment.SetEnvironmentVariable(RuntimeOwner.Key, previousRuntimeOwner);
    Log.CloseAndFlush();
}

internal partial class Program
{
}
