namespace Airlock.Streaming.Livewire;

public sealed partial class ClockServo
{
    /// <summary>
    /// Recomputes the least-squares line over the window: a first pass over every observation,
    /// then a second pass without the observations whose residual is beyond three times the first
    /// pass's RMS (late packets). Sets the fitted slope and the RMS and peak residuals of the
    /// kept observations.
    /// </summary>
    private void Fit()
    {
        if (_count < 3) return;
        int oldest = IndexOf(0);
        long refLocal = _localNanos[oldest];
        long refMedia = _mediaNanos[oldest];
        Span<double> residuals = _count <= 512 ? stackalloc double[_count] : new double[_count];

        double slope = FitPass(refLocal, refMedia, null, out double intercept, residuals);
        if (double.IsNaN(slope)) return;
        double rms = Residuals(refLocal, refMedia, slope, intercept, residuals, null, out _);

        double gate = Math.Max(rms * 3, 1.0);
        double slope2 = FitPass(refLocal, refMedia, (_, r) => Math.Abs(r) <= gate, out double intercept2, residuals);
        if (!double.IsNaN(slope2))
        {
            slope = slope2;
            intercept = intercept2;
            // The kept set is judged against the refined line.
            var kept = residuals.ToArray();
            rms = Residuals(refLocal, refMedia, slope, intercept, residuals, i => Math.Abs(kept[i]) <= gate, out _);
        }

        Residuals(refLocal, refMedia, slope, intercept, residuals, null, out double peak);
        _fitSlope = slope;
        _rmsResidual = rms;
        _peakResidual = peak;
    }

    /// <summary>Fills each observation's residual against the line and returns the RMS of the
    /// selected ones (all when <paramref name="include"/> is null); <paramref name="peak"/> is
    /// their largest magnitude.</summary>
    private double Residuals(long refLocal, long refMedia, double slope, double intercept,
        Span<double> residuals, Func<int, bool>? include, out double peak)
    {
        double sumSq = 0;
        int n = 0;
        peak = 0;
        for (int i = 0; i < _count; i++)
        {
            int slot = IndexOf(i);
            double x = _localNanos[slot] - refLocal;
            double y = _mediaNanos[slot] - refMedia;
            double r = y - (intercept + slope * x);
            bool use = include is null || include(i);
            residuals[i] = r;
            if (!use) continue;
            sumSq += r * r;
            n++;
            peak = Math.Max(peak, Math.Abs(r));
        }
        return n == 0 ? 0 : Math.Sqrt(sumSq / n);
    }
}
