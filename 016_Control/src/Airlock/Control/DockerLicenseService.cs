using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Docker-mode licence: the package fetches a licence string from the
/// licence server (/DockerLicense) and registers it. Renewal runs on a fixed
/// cadence (default 12h); every successful fetch marks the Docker fetch and
/// refreshes the licence state.
///
/// Configuration:
///   License:DockerSerial  (env AIRLOCK_DOCKER_SERIAL) — the licence serial.
///   License:ApiBaseUrl    — licence server base URL; override for LAN-side
///                           reverse proxy setups.
///   License:RenewHours    — default 12.
/// Unset serial → service inactive.
/// </summary>
public sealed class DockerLicenseService : IHostedService, IDisposable
{
    private readonly ITllClient _tll;
    private readonly LicenseService _license;
    private readonly AuditService _audit;
    private readonly ILogger _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string? _serial;
    private readonly string _baseUrl;
    private readonly TimeSpan _renew;
    private Timer? _timer;

    public DockerLicenseService(ITllClient tll, LicenseService license,
        AuditService audit, IConfiguration config, ILogger log)
    {
        _tll = tll;
        _license = license;
        _audit = audit;
        _log = log.ForContext("Source", "DockerLicense");
        // Config wins over the environment variable; a whitespace-only serial trims to empty and
        // leaves the service disabled.
        _serial = (config["License:DockerSerial"]
                   ?? Environment.GetEnvironmentVariable("AIRLOCK_DOCKER_SERIAL"))?.Trim();
        _baseUrl = (config["License:ApiBaseUrl"] ?? "https://licensing.example").TrimEnd('/');
        // A missing, non-numeric, zero or negative RenewHours falls back to 12 hours.
        var h = int.TryParse(config["License:RenewHours"], out var v) && v > 0 ? v : 12;
        _renew = TimeSpan.FromHours(h);
        // DockerMode is set at construction, before StartAsync, so licence state reflects Docker
        // mode even before the first fetch.
        if (Enabled) _license.DockerMode = true;
    }

    public bool Enabled => !string.IsNullOrEmpty(_serial);

    public Task StartAsync(CancellationToken ct)
    {
        if (!Enabled) return Task.CompletedTask;
        // Due time zero fetches at once, then every renew period; the returned task is discarded,
        // so FetchAndRegister must catch everything itself.
        _timer = new Timer(_ => _ = FetchAndRegister(), null,
            TimeSpan.Zero, _renew);
        return Task.CompletedTask;
    }

    private async Task FetchAndRegister()
    {
        try
        {
            var url = $"{_baseUrl}/DockerLicense?serial={Uri.EscapeDataString(_serial!)}";
            var body = (await _http.GetStringAsync(url)).Trim();
            // Anything that isn't a licence string (plain-text refusal, HTML
            // error page from a proxy) → keep the current licence running.
            if (body.Length < 40 || body.Contains(' '))
            {
                _log.Warning("Docker licence not issued: {Message}", body);
                return;
            }
            // Only the exact result "OK" counts as success; any other string leaves the current
            // licence in place.
            var r = _tll.RegisterLicenseString(body);
            if (r == "OK")
            {
                // Mark the fetch before Refresh so the refreshed state sees this renewal.
                _license.MarkDockerFetch();
                _license.Refresh();
                _log.Information("Docker licence registered (renews every {Hours}h)",
                    _renew.TotalHours);
                _audit.Write(0, "DOCKER_LICENSE_RENEWED", "system", "docker-license");
            }
            else
            {
                _log.Warning("Docker licence register failed: {Result}", r);
            }
        }
        catch (Exception e)
        {
            _log.Warning("Docker licence fetch failed ({Type}): {Error}",
                e.GetType().Name, e.Message);
        }
    }

    public Task StopAsync(CancellationToken ct)
    {
        _timer?.Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _http.Dispose();
    }
}
