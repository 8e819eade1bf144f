using System;
using System.Collections.Generic;

namespace Garmetix.MsxAudio.Mixing;

/// <summary>
/// Integrated LUFS loudness measurement (ITU-R BS.1770-4) over a rendered extract: K-weighting
/// (head shelf + RLB high-pass), 400 ms gating blocks at 100 ms hops, absolute −70 LUFS gate
/// followed by the relative −10 LU gate.
/// </summary>
public static class LoudnessMeter
{
    /// <summary>
    /// Samples are interleaved 16-bit PCM, and every channel is weighted equally.
    /// </summary>
    public static double IntegratedLufs(short[] samples, int channels, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (channels < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        int frames = samples.Length / channels;
        // At 48000 Hz a block is 19200 frames and the hop 4800, so blocks overlap by 75%.
        int blockFrames = (int)(0.400 * sampleRate);
        int hopFrames = (int)(0.100 * sampleRate);
        // An extract shorter than one block returns -70, the absolute gate value.
        if (frames < blockFrames)
        {
            return -70.0;
        }

        // K-weight each channel.
        float[][] weighted = new float[channels][];
        for (int channel = 0; channel < channels; channel++)
        {
            // Each channel gets fresh filters, since every stage carries state between samples.
            var shelf = KWeightingStage.HeadShelf(sampleRate);
            var cut = KWeightingStage.LowCut(sampleRate);
            var buffer = new float[frames];
            for (int index = 0; index < frames; index++)
            {
                // Samples are scaled to ±1 full scale before weighting.
                buffer[index] = (float)cut.Process(shelf.Process(samples[index * channels + channel] / 32768.0));
            }

            weighted[channel] = buffer;
        }

        // Gating blocks: sum of per-channel mean squares (unity weights).
        var blockPowers = new List<double>();
        // Trailing frames that do not fill a whole block are not measured.
        for (int start = 0; start + blockFrames <= frames; start += hopFrames)
        {
            double power = 0.0;
            for (int channel = 0; channel < channels; channel++)
            {
                double sum = 0.0;
                float[] data = weighted[channel];
                for (int index = start; index < start + blockFrames; index++)
                {
                    sum += (double)data[index] * data[index];
                }

                power += sum / blockFrames;
            }

            blockPowers.Add(power);
        }

        // Zero power maps to -200 so that it falls below both gates and never reaches Log10(0).
        static double ToLufs(double power) => power <= 0 ? -200.0 : -0.691 + 10.0 * Math.Log10(power);

        double ungatedSum = 0.0;
        int ungatedCount = 0;
        foreach (double power in blockPowers)
        {
            if (ToLufs(power) > -70.0)
            {
                ungatedSum += power;
                ungatedCount++;
            }
        }

        if (ungatedCount == 0)
        {
            return -70.0;
        }

        // The relative gate is the loudness of the mean power of blocks above -70 LUFS, minus 10
        // LU. A mean at -20 LUFS drops blocks at or below -30 LUFS.
        double relativeThreshold = ToLufs(ungatedSum / ungatedCount) - 10.0;
        double gatedSum = 0.0;
        int gatedCount = 0;
        foreach (double power in blockPowers)
        {
            if (ToLufs(power) > -70.0 && ToLufs(power) > relativeThreshold)
            {
                gatedSum += power;
                gatedCount++;
            }
        }

        // Powers are averaged first, and the average is converted to LUFS once.
        return gatedCount == 0 ? -70.0 : ToLufs(gatedSum / gatedCount);
    }

    public static double IntegratedLufs(RenderedAudio audio) =>
        IntegratedLufs(audio.Samples, audio.Channels, audio.SampleRate);
}

/// <summary>One biquad section of the K-weighting filter, direct form I.</summary>
internal sealed class KWeightingStage
{
    private readonly double _b0;
    private readonly double _b1;
    private readonly double _b2;
    private readonly double _a1;
    private readonly double _a2;
    private double _x1;
    private double _x2;
    private double _y1;
    private double _y2;

    private KWeightingStage(double b0, double b1, double b2, double a1, double a2)
    {
        _b0 = b0; _b1 = b1; _b2 = b2; _a1 = a1; _a2 = a2;
    }

    /// <summary>The ITU-R BS.1770 +4 dB head-diffraction shelf, designed analytically for any
    /// sample rate (centre 1681.974 Hz, Q 0.7071752).</summary>
    public static KWeightingStage HeadShelf(double sampleRate)
    {
        // tan prewarps the corner so the bilinear design lands on the same frequency at any sample
        // rate.
        double k = Math.Tan(Math.PI * 1681.9744509555319 / sampleRate);
        double gain = Math.Pow(10.0, 0.19999219269866736); // +3.99984 dB / 20
        double vh = Math.Pow(gain, 0.4996667741545416);
        const double q = 0.7071752369554196;
        double denom = 1.0 + k / q + k * k;
        return new KWeightingStage(
            (gain + vh * k / q + k * k) / denom,
            2.0 * (k * k - gain) / denom,
            (gain - vh * k / q + k * k) / denom,
            2.0 * (k * k - 1.0) / denom,
            (1.0 - k / q + k * k) / denom);
    }

    /// <summary>The RLB high-pass (38 Hz Butterworth-style), designed analytically for any rate.</summary>
    public static KWeightingStage LowCut(double sampleRate)
    {
        double k = Math.Tan(Math.PI * 38.13547087602444 / sampleRate);
        const double q = 0.5003270373238773;
        double denom = 1.0 + k / q + k * k;
        return new KWeightingStage(
            1.0,
            -2.0,
            1.0,
            2.0 * (k * k - 1.0) / denom,
            (1.0 - k / q + k * k) / denom);
    }

    public double Process(double x)
    {
        double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
        _x2 = _x1;
        _x1 = x;
        _y2 = _y1;
        _y1 = y;
        return y;
    }
}

/// <summary>
/// Loudness normalisation: a constant gain that brings the integrated loudness of a rendered
/// extract to a target LUFS (-14 LUFS is the streaming-platform standard), bounded by a
/// sample-peak ceiling so the result does not clip.
/// </summary>
public static class LoudnessNormalizer
{
    /// <summary>Returns a copy of the audio scaled to the target integrated loudness.</summary>
    public static RenderedAudio Normalize(RenderedAudio audio, double targetLufs = -14.0, double peakCeiling = 0.89)
    {
        ArgumentNullException.ThrowIfNull(audio);
        double measured = LoudnessMeter.IntegratedLufs(audio);
        // A gated-out or too-short measurement returns the same instance, unscaled.
        if (measured <= -69.9)
        {
            return audio;
        }

        int maxAbs = 0;
        foreach (short sample in audio.Samples)
        {
            maxAbs = Math.Max(maxAbs, Math.Abs((int)sample));
        }

        // This is the gain needed to reach the target. Measured -20 LUFS with a target of -14
        // gives +6 dB, about ×2.0.
        double gain = Math.Pow(10.0, (targetLufs - measured) / 20.0);
        if (maxAbs > 0)
        {
            // The peak cap wins when the loudness gain would push the largest sample past the
            // ceiling. A maxAbs of 20000 caps the gain at 0.89·32768/20000 ≈ 1.46, leaving the
            // result below target.
            gain = Math.Min(gain, peakCeiling * 32768.0 / maxAbs);
        }

        var output = new short[audio.Samples.Length];
        float peak = 0f;
        for (int index = 0; index < output.Length; index++)
        {
            int value = (int)Math.Round(audio.Samples[index] * gain);
            // The clamp still guards rounding at full scale.
            output[index] = (short)Math.Clamp(value, -32768, 32767);
            // Peak is measured relative to 32768, the same scale the meter uses.
            peak = Math.Max(peak, Math.Abs(output[index]) / 32768f);
        }

        return new RenderedAudio(output, audio.SampleRate, audio.Channels, peak);
    }
}
