/*
 * Runs one second-order IIR section over a stream of doubles. Each factory builds its coefficients
 * from a sample rate, a corner frequency and either a Q or a shelf gain, already divided by a0;
 * Process applies them while keeping two past inputs and two past outputs.
 */
using System;

namespace Garmetix.MsxAudio.Mixing;

/// <summary>One second-order IIR filter section (direct form I) with cookbook designs.</summary>
public sealed class Biquad
{
    /// <summary>
    /// Coefficients are normalised so that a0 is 1, which is why Process has no division.
    /// </summary>
    private double _b0;
    private double _b1;
    private double _b2;
    private double _a1;
    private double _a2;
    /// <summary>
    /// Per-stream history: one instance filters one signal, so a stereo pair needs two instances.
    /// </summary>
    private double _x1;
    private double _x2;
    private double _y1;
    private double _y2;

    public static Biquad CreateHighPass(double sampleRate, double frequency, double q)
    {
        var filter = new Biquad();
        double omega = 2 * Math.PI * frequency / sampleRate;
        double cos = Math.Cos(omega);
        double alpha = Math.Sin(omega) / (2.0 * q);
        double a0 = 1.0 + alpha;
        filter._b0 = (1.0 + cos) / 2.0 / a0;
        filter._b1 = -(1.0 + cos) / a0;
        // b0 + b1 + b2 is zero, so the high-pass removes DC completely.
        filter._b2 = (1.0 + cos) / 2.0 / a0;
        filter._a1 = -2.0 * cos / a0;
        filter._a2 = (1.0 - alpha) / a0;
        return filter;
    }

    public static Biquad CreateLowPass(double sampleRate, double frequency, double q)
    {
        var filter = new Biquad();
        double omega = 2 * Math.PI * frequency / sampleRate;
        double cos = Math.Cos(omega);
        double alpha = Math.Sin(omega) / (2.0 * q);
        double a0 = 1.0 + alpha;
        filter._b0 = (1.0 - cos) / 2.0 / a0;
        filter._b1 = (1.0 - cos) / a0;
        // The b terms sum to 2(1−cos)/a0, which equals 1 + a1 + a2, so DC passes at unity gain.
        filter._b2 = (1.0 - cos) / 2.0 / a0;
        filter._a1 = -2.0 * cos / a0;
        filter._a2 = (1.0 - alpha) / a0;
        return filter;
    }

    public static Biquad CreateLowShelf(double sampleRate, double frequency, double gainDb)
    {
        var filter = new Biquad();
        // Amplitude is the square root of the linear shelf gain. For +6 dB it is about 1.413, and
        // the low shelf's DC gain is amplitude², about 2.0.
        double amplitude = Math.Pow(10.0, gainDb / 40.0);
        double omega = 2 * Math.PI * frequency / sampleRate;
        double cos = Math.Cos(omega);
        // Fixed-slope alpha, so the shelves take no slope parameter.
        double alpha = Math.Sin(omega) / 2.0 * Math.Sqrt(2.0);
        double shelf = 2.0 * Math.Sqrt(amplitude) * alpha;
        double a0 = amplitude + 1.0 + (amplitude - 1.0) * cos + shelf;
        filter._b0 = amplitude * (amplitude + 1.0 - (amplitude - 1.0) * cos + shelf) / a0;
        filter._b1 = 2.0 * amplitude * (amplitude - 1.0 - (amplitude + 1.0) * cos) / a0;
        filter._b2 = amplitude * (amplitude + 1.0 - (amplitude - 1.0) * cos - shelf) / a0;
        filter._a1 = -2.0 * (amplitude - 1.0 + (amplitude + 1.0) * cos) / a0;
        filter._a2 = (amplitude + 1.0 + (amplitude - 1.0) * cos - shelf) / a0;
        return filter;
    }

    public static Biquad CreateHighShelf(double sampleRate, double frequency, double gainDb)
    {
        var filter = new Biquad();
        // The high shelf reaches amplitude² toward Nyquist and stays at unity at DC.
        double amplitude = Math.Pow(10.0, gainDb / 40.0);
        double omega = 2 * Math.PI * frequency / sampleRate;
        double cos = Math.Cos(omega);
        double alpha = Math.Sin(omega) / 2.0 * Math.Sqrt(2.0);
        double shelf = 2.0 * Math.Sqrt(amplitude) * alpha;
        double a0 = amplitude + 1.0 - (amplitude - 1.0) * cos + shelf;
        filter._b0 = amplitude * (amplitude + 1.0 + (amplitude - 1.0) * cos + shelf) / a0;
        filter._b1 = -2.0 * amplitude * (amplitude - 1.0 + (amplitude + 1.0) * cos) / a0;
        filter._b2 = amplitude * (amplitude + 1.0 + (amplitude - 1.0) * cos - shelf) / a0;
        filter._a1 = 2.0 * (amplitude - 1.0 - (amplitude + 1.0) * cos) / a0;
        filter._a2 = (amplitude + 1.0 - (amplitude - 1.0) * cos - shelf) / a0;
        return filter;
    }

    /// <summary>Clears the filter's history, so the next input starts from silence.</summary>
    public void Reset() => _x1 = _x2 = _y1 = _y2 = 0;

    public double Process(double x)
    {
        // The difference equation is evaluated first, then the history shifts by one sample.
        double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
        _x2 = _x1;
        _x1 = x;
        _y2 = _y1;
        _y1 = y;
        return y;
    }
}
