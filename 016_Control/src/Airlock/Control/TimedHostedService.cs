using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Wraps an <see cref="IHostedService"/> and warns when its StartAsync or
/// StopAsync takes longer than a threshold. Used to surface hung startup
/// (one slow service blocking all the rest) and hung shutdown.
/// </summary>
public sealed class TimedHostedService : IHostedService, IDisposable, IAsyncDisposable
{
    public static readonly TimeSpan DefaultThreshold = TimeSpan.FromMilliseconds(500);

    private readonly IHostedService inner;
    private readonly ILogger log;
    private readonly TimeSpan threshold;
    // True when the container would have disposed the inner service itself (type or factory).
    private bool ownsInner;

    public TimedHostedService(IHostedService inner, ILogger log, TimeSpan threshold)
    {
        this.inner = inner; this.log = log; this.threshold = threshold;
    }

    private string Name => inner.GetType().Name;

    public Task StartAsync(CancellationToken ct) => TimeAsync("start", () => inner.StartAsync(ct));

    public Task StopAsync(CancellationToken ct) => TimeAsync("stop", () => inner.StopAsync(ct));

    public void Dispose()
    {
        if (ownsInner) (inner as IDisposable)?.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        if (!ownsInner) return default;
        if (inner is IAsyncDisposable ad) return ad.DisposeAsync();
        (inner as IDisposable)?.Dispose();
        return default;
    }

    private async Task TimeAsync(string phase, Func<Task> op)
    {
        var sw = Stopwatch.StartNew();
        try { await op(); }
        finally
        {
            // The warning fires in finally, so a start or stop that throws or is cancelled is
            // still reported if it ran past the threshold.
            if (sw.Elapsed >= threshold)
                log.Warning("hosted service {Service} took {Elapsed:0.0}s to {Phase}",
                    Name, sw.Elapsed.TotalSeconds, phase);
        }
    }

    /// <summary>
    /// Wrap every IHostedService registered in <paramref name="services"/> with
    /// <see cref="TimedHostedService"/>. A resolved service that is already
    /// wrapped is returned as is. Call after all AddHostedService registrations
    /// are done.
    /// </summary>
    public static void WrapAll(IServiceCollection services, ILogger log, TimeSpan? threshold = null)
    {
        var limit = threshold ?? DefaultThreshold;
        for (var i = 0; i < services.Count; i++)
        {
            var d = services[i];
            if (d.ServiceType != typeof(IHostedService)) continue;

            // The original registration is captured as a factory so the wrapper builds the inner
            // service exactly as before, whether it came from a factory, an instance or a type.
            var resolve = d.ImplementationFactory
                          ?? (d.ImplementationInstance is { } inst
                                ? (System.Func<IServiceProvider, object>)(_ => inst)
                                : sp => ActivatorUtilities.CreateInstance(sp, d.ImplementationType!));

            // The descriptor is replaced in place, which keeps its position and lifetime, so
            // hosted services start in their registration order.
            services[i] = ServiceDescriptor.Describe(
                typeof(IHostedService),
                sp =>
                {
                    var service = resolve(sp);
                    // This check stops a service from being wrapped twice when WrapAll runs more
                    // than once, since the earlier wrapper's factory is what resolve calls.
                    return service is TimedHostedService already
                        ? already
                        : new TimedHostedService((IHostedService)service, log, limit)
                            { ownsInner = d.ImplementationInstance is null };
                },
                d.Lifetime);
        }
    }
}
