using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Airlock.Control;

/// <summary>
/// A CancellationTokenSource for a long-lived WebSocket loop that ends both when
/// its client disconnects AND when the host is stopping.
///
/// Without the host link, a parked WebSocket stays open until the host's
/// shutdown timeout after SIGTERM. This cuts that to immediate.
/// The CancellationTokenSource is IDisposable, so callers still dispose it.
/// </summary>
public static class WebSocketShutdown
{
    /// <summary>
    /// A token source that trips on client disconnect (RequestAborted) or host
    /// shutdown (ApplicationStopping), whichever comes first. The application
    /// lifetime is resolved from the request's services.
    /// </summary>
    public static CancellationTokenSource LinkToShutdown(this HttpContext ctx) =>
        CancellationTokenSource.CreateLinkedTokenSource(
            ctx.RequestAborted,
            ctx.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
}
