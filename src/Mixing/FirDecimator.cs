using System;

namespace Garmetix.MsxAudio.Mixing;

/// <summary>
/// Windowed-sinc FIR low-pass fused with decimation by an integer factor: the oversampled bus
/// is filtered below the base Nyquist and sampled once per factor, so later stages run at the
/// base rate while the images that oversampling exists to push out of the audible band are
/// removed.
/// </summary>
public sealed class FirDecimator
{
    private readonly int _factor;
    private readonly float[] _taps;
    private readonly int _half;
    private readonly float[] _historyL;
    private readonly float[] _historyR;
    private float[] _workL = [];
    private float[] _workR = [];

    public FirDecimator(int factor, int tapsPerPhase = 12)
    {
        if (factor < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(factor));
        }

        _factor = factor;
        // An odd tap count puts one tap at the centre. Factor 4 with 12 taps per phase gives 49
        // taps, with a half width of 24.
        int tapCount = factor * Math.Max(4, tapsPerPhase) + 1;
        _half = tapCount / 2;
        // A cutoff of 0.45 / factor cycles per input sample is 0.45 of the output rate. That is
        // 21.6 kHz at 48000 Hz, just under the output Nyquist.
        _taps = DesignLowPass(tapCount, 0.45 / factor);
        // History keeps tapCount - 1 input samples so the filter window can span block boundaries.
        _historyL = new float[tapCount - 1];
        _historyR = new float[tapCount - 1];
    }

    public int Factor => _factor;

    /// <summary>
    /// Filters and decimates one block. <paramref name="inputL"/>/<paramref name="inputR"/> hold
    /// <paramref name="countIn"/> oversampled frames; results land in the first
    /// <paramref name="countOut"/> entries of the outputs. Block boundaries are carried by the
    /// filter history.
    /// </summary>
    public void Process(float[] inputL, float[] inputR, int countIn, float[] outputL, float[] outputR, int countOut)
    {
        // Factor 1 is a plain copy with no filtering, and the history stays untouched.
        if (_factor == 1)
        {
            Array.Copy(inputL, outputL, Math.Min(countIn, countOut));
            Array.Copy(inputR, outputR, Math.Min(countIn, countOut));
            return;
        }

        int historyLength = _historyL.Length;
        int workLength = historyLength + countIn;
        if (_workL.Length < workLength)
        {
            _workL = new float[workLength];
            _workR = new float[workLength];
        }

        Array.Copy(_historyL, 0, _workL, 0, historyLength);
        Array.Copy(_historyR, 0, _workR, 0, historyLength);
        Array.Copy(inputL, 0, _workL, historyLength, countIn);
        Array.Copy(inputR, 0, _workR, historyLength, countIn);

        for (int index = 0; index < countOut; index++)
        {
            // With factor 4 and 49 taps, output 0 covers work samples 0..48 and ends on the first
            // new input sample, so every tap falls on buffered input. Output lags input by _half
            // input samples.
            int center = historyLength + index * _factor - 2 * _half;
            float accumulatorL = 0f;
            float accumulatorR = 0f;
            for (int tap = 0; tap < _taps.Length; tap++)
            {
                int sample = center + tap;
                // Taps that fall past the buffered input are skipped, which is the same as reading
                // zeros.
                if (sample < 0 || sample >= workLength)
                {
                    continue;
                }

                float coefficient = _taps[tap];
                accumulatorL += _workL[sample] * coefficient;
                accumulatorR += _workR[sample] * coefficient;
            }

            outputL[index] = accumulatorL;
            outputR[index] = accumulatorR;
        }

        // The last history-length work samples, new input included, become the next block's
        // history.
        Array.Copy(_workL, workLength - historyLength, _historyL, 0, historyLength);
        Array.Copy(_workR, workLength - historyLength, _historyR, 0, historyLength);
    }

    public void Reset()
    {
        Array.Clear(_historyL);
        Array.Clear(_historyR);
    }

    /// <summary>Blackman-windowed sinc low-pass, normalised to unity DC gain.</summary>
    private static float[] DesignLowPass(int tapCount, double cutoff)
    {
        var taps = new float[tapCount];
        int center = tapCount / 2;
        double sum = 0.0;
        for (int index = 0; index < tapCount; index++)
        {
            int offset = index - center;
            double sinc = offset == 0 ? 2.0 * cutoff : Math.Sin(2 * Math.PI * cutoff * offset) / (Math.PI * offset);
            double window = 0.42 - 0.5 * Math.Cos(2 * Math.PI * index / (tapCount - 1)) + 0.08 * Math.Cos(4 * Math.PI * index / (tapCount - 1));
            taps[index] = (float)(sinc * window);
            sum += taps[index];
        }

        for (int index = 0; index < tapCount; index++)
        {
            // Dividing by the tap sum makes DC gain exactly 1, so a constant bus level passes
            // through unchanged.
            taps[index] = (float)(taps[index] / sum);
        }

        return taps;
    }
}
