using Airlock.Control.Panel;

namespace Airlock.Control.Redundancy;

/// <summary>
/// Refuses changes over the HTTP API while the redundancy lock holds (a backup synced to its
/// primary, or past its local-control window): every mutating /api request answers 423 with
/// ERR_LOCKED. The redundancy actions (takeover, rejoin, configuration), sign-in, licensing and
/// the sync routes stay open; in LockedExceptExits so do the channel exits (dump, rollout and the
/// audio exits).
/// </summary>
public sealed class ControlLockoutMiddleware
{
    private static readonly string[] AlwaysOpen = { "/api/redundancy", "/api/auth", "/api/license", "/api/sync" };

    private readonly RequestDelegate _next;
    private readonly RedundancyService _redundancy;

    public ControlLockoutMiddleware(RequestDelegate next, RedundancyService redundancy)
    {
        _next = next;
        _redundancy = redundancy;
    }

    public Task InvokeAsync(HttpContext ctx)
    {
        var mode = _redundancy.LockMode;
        if (mode == ControlLockMode.Unlocked || !Refused(ctx.Request, mode)) return _next(ctx);
        ctx.Response.StatusCode = StatusCodes.Status423Locked;
        return ctx.Response.WriteAsJsonAsync(new
        {
            error = "ERR_LOCKED",
            message = mode == ControlLockMode.LockedFull
                ? "controls locked (backup synced to master)"
                : "controls locked (master unreachable 14+ days) — DUMP and ROLLOUT remain available",
        });
    }

    private static bool Refused(HttpRequest req, ControlLockMode mode)
    {
        if (HttpMethods.IsGet(req.Method) || HttpMethods.IsHead(req.Method) || HttpMethods.IsOptions(req.Method)) return false;
        var path = req.Path;
        if (!path.StartsWithSegments("/api") && !path.StartsWithSegments("/control/api")) return false;
        if (AlwaysOpen.Any(p => path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase))) return false;
        return mode != ControlLockMode.LockedExceptExits || !IsExit(path.Value!);
    }

    // /api/channels/{n}/dump|rollout, /api/channels/{n}/audio/{action}, /api/v1/channels/{n}/audio-cmd/{action}
    private static bool IsExit(string path)
    {
        var parts = path.Trim('/').Split('/');
        if (parts.Length < 2 || !parts.Contains("channels")) return false;
        var action = parts[^1];
        var audio = parts[^2] is "audio" or "audio-cmd";
        return PanelProtocol.IsExitAction(audio, action);
    }
}
