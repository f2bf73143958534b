using System;

namespace Airlock.Engine;

/// <summary>
/// Direct-form-1 biquad section, with RBJ cookbook high-shelf and high-pass designs.
/// </summary>
internal sealed class Biquad
{
    // Coefficients already normalised by a0 (RBJ cookbook form): y[n] = b0·x + b1·x1 + b2·x2 − a1·y1 − a2·y2.
    private readonly double _b0, _b1, _b2, _a1, _a2;

    // Filter state: x1/x2 are the previous two inputs, y1/y2 the previous two outputs.
    private double _x1, _x2, _y1, _y2;

    public Biquad(double b0, double b1, double b2, double a1, double a2)
    {
        _b0 = b0;
        _b1 = b1;
        _b2 = b2;
        _a1 = a1;
        _a2 = a2;
    }

    // One sample: direct-form-1 difference equation, then shift the delay line.
    public double Process(double x)
    {
        var y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
        _x2 = _x1;
        _x1 = x;
        _y2 = _y1;
        _y1 = y;
        return y;
    }

    // RBJ high-shelf (boosts everything above f0 by gainDb).
    public static Biquad HighShelf(int fs, double f0, double gainDb, double q)
    {
        // A = 10^(gainDb/40) is the square root of the shelf's linear gain, as the cookbook
        // formulas expect. For example, +6 dB gives A ≈ 1.41 and a top-band gain of A² ≈ 2.
        var a = Math.Pow(10.0, gainDb / 40.0);
        var w0 = 2.0 * Math.PI * f0 / fs;
        var cw = Math.Cos(w0);
        // alpha sets the transition width from q, so q must be non-zero.
        var alpha = Math.Sin(w0) / (2.0 * q);
        var sa = 2.0 * Math.Sqrt(a) * alpha;
        var b0 = a * (a + 1.0 + (a - 1.0) * cw + sa);
        var b1 = -2.0 * a * ((a - 1.0) + (a + 1.0) * cw);
        var b2 = a * (a + 1.0 + (a - 1.0) * cw - sa);
        var a0 = (a + 1.0) - (a - 1.0) * cw + sa;
        var a1 = 2.0 * ((a - 1.0) - (a + 1.0) * cw);
        var a2 = (a + 1.0) - (a - 1.0) * cw - sa;
        // Everything is divided by a0 here so Process can leave out the a0 term.
        return new Biquad(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
    }

    // RBJ 2nd-order high-pass.
    public static Biquad HighPass(int fs, double f0, double q)
    {
        var w0 = 2.0 * Math.PI * f0 / fs;
        var cw = Math.Cos(w0);
        var alpha = Math.Sin(w0) / (2.0 * q);
        var b0 = (1.0 + cw) / 2.0;
        var b1 = -(1.0 + cw);
        var b2 = (1.0 + cw) / 2.0;
        var a0 = 1.0 + alpha;
        var a1 = -2.0 * cw;
        var a2 = 1.0 - alpha;
        return new Biquad(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
    }
}
