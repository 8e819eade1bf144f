/*
 * Mixes the eight chip channels into a stereo block under a fixed plan. The constructor turns each
 * non-silent ChannelMix into a linear gain, pan weights, a saturation drive and filters designed
 * for the oversampled rate. Process then filters, saturates, pans and sums every channel into a
 * main bus and two send buses, and decimates all three to the native rate. It finishes with the
 * reverb, a cross-fed echo, mid/side widening, an envelope compressor and a tanh limiter. Filter,
 * decimator, echo and envelope state carries over from one Process call to the next, so blocks
 * must arrive in time order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmetix.MsxAudio.Mixing;

/// <summary>
/// Mixes the chip channels under an automatic plan and applies the master effect buses.
/// Per-channel conditioning, shelving, saturation and the delay/reverb bus sends run at
/// <c>rate × oversample</c>; after a FIR decimation the reverb, echo, glue compression and
/// limiting run at the native rate. This is the renderer behind <see cref="AudioProfile.AutoMix"/>.
/// </summary>
public sealed class AutoMixProcessor
{
    private const float ReverbReturn = 1.6f;
    private const float DelayReturn = 0.9f;
    private const float DelayFeedback = 0.38f;
    private const float Makeup = 2.6f;
    private const float Ceiling = 0.95f;
    private const float StereoWidth = 1.18f; // side gain applied to the dry mix

    private readonly AutoMixPlan _plan;
    private readonly int _oversample;
    private readonly int _rate;
    private readonly FirDecimator _mainDecimator;
    private readonly FirDecimator _delayDecimator;
    private readonly FirDecimator _reverbDecimator;
    private StereoReverb _reverb;
    /// <summary>
    /// Echo delay lines used as ring buffers. Each index is read and then written at the same
    /// position, so the delay in frames equals the buffer length: 0.25 s at 48000 Hz is 12000
    /// frames.
    /// </summary>
    private readonly float[] _echoL;
    private readonly float[] _echoR;
    private int _echoIndexL;
    private int _echoIndexR;
    private float _echoLowL;
    private float _echoLowR;
    private readonly float _echoDamping;
    /// <summary>
    /// Compressor envelope, following the louder of the two wet channels with separate one-pole
    /// attack and release coefficients.
    /// </summary>
    private float _envelope;
    private readonly float _attack;
    private readonly float _release;

    // Per-channel conditioning: high-pass, shelving and saturation drive.
    private readonly Biquad?[] _highPass = new Biquad?[8];
    private readonly Biquad?[] _lowShelf = new Biquad?[8];
    private readonly Biquad?[] _highShelf = new Biquad?[8];
    private readonly float[] _gain = new float[8];
    private readonly float[] _panLeft = new float[8];
    private readonly float[] _panRight = new float[8];
    private readonly float[] _drive = new float[8];

    // Per-block work buffers: bus sums at the oversampled rate, decimated buses at the native rate.
    private float[] _mainL = [];
    private float[] _mainR = [];
    private float[] _delayInL = [];
    private float[] _delayInR = [];
    private float[] _reverbInL = [];
    private float[] _reverbInR = [];
    private float[] _dryL = [];
    private float[] _dryR = [];
    private float[] _dlyL = [];
    private float[] _dlyR = [];
    private float[] _revL = [];
    private float[] _revR = [];

    public AutoMixProcessor(AutoMixPlan plan, int oversample, int rate)
    {
        _plan = plan;
        _oversample = Math.Max(1, oversample);
        _rate = rate;
        double oversampledRate = (double)rate * _oversample;
        // Channels 0–7 are read from plan.Channels, so the plan must hold at least eight entries.
        // Silent channels keep zero gains and null filters, and Process skips them.
        for (int channel = 0; channel < 8; channel++)
        {
            ChannelMix mix = plan.Channels[channel];
            if (mix.Role == ChannelRole.Silent)
            {
                continue;
            }

            // Converts decibels to linear amplitude: −6 dB gives about 0.501.
            _gain[channel] = (float)Math.Pow(10.0, mix.GainDb / 20.0);
            // Pan −1…1 maps to an angle of 0…π/2. Pan 0 gives about 0.707 on both sides, and pan
            // −1 gives left 1 and right 0; since cos² + sin² = 1, power stays constant.
            double angle = (Math.Clamp(mix.Pan, -1f, 1f) + 1.0) * Math.PI / 4.0; // equal-power law
            _panLeft[channel] = (float)Math.Cos(angle);
            _panRight[channel] = (float)Math.Sin(angle);
            _drive[channel] = mix.Drive;
            // Every audible channel gets a high-pass with its corner held at 10 Hz or above, and
            // Process relies on it being present; shelves within ±0.1 dB of flat are left null.
            _highPass[channel] = Biquad.CreateHighPass(oversampledRate, Math.Max(10f, mix.HighPassHz), 0.707);
            if (Math.Abs(mix.LowShelfDb) > 0.1f)
            {
                _lowShelf[channel] = Biquad.CreateLowShelf(oversampledRate, 120.0, mix.LowShelfDb);
            }

            if (Math.Abs(mix.HighShelfDb) > 0.1f)
            {
                _highShelf[channel] = Biquad.CreateHighShelf(oversampledRate, 3000.0, mix.HighShelfDb);
            }
        }

        _mainDecimator = new FirDecimator(_oversample);
        _delayDecimator = new FirDecimator(_oversample);
        _reverbDecimator = new FirDecimator(_oversample);
        _reverb = new StereoReverb(rate);
        // Echo delay-line lengths are counted in native-rate samples.
        _echoL = new float[Math.Max(8, (int)(rate * plan.EchoLeftSeconds))];
        _echoR = new float[Math.Max(8, (int)(rate * plan.EchoRightSeconds))];
        // One-pole coefficient for a 3500 Hz corner in the echo feedback. At 48000 Hz,
        // exp(−2π·3500/48000) ≈ 0.632, so the coefficient is about 0.368.
        _echoDamping = 1f - (float)Math.Exp(-2 * Math.PI * 3500 / rate);
        // Coefficients for 5 ms attack and 140 ms release time constants, counted in native-rate
        // samples. At 48000 Hz they are about 0.00416 and 0.000149 per sample.
        _attack = 1f - (float)Math.Exp(-1.0 / (0.005 * rate));
        _release = 1f - (float)Math.Exp(-1.0 / (0.140 * rate));
    }

    public AutoMixPlan Plan => _plan;

    /// <summary>
    /// Reallocates all twelve buffers together when either the oversampled or the native block
    /// outgrows them. Dropping the old contents is harmless because Process clears or overwrites
    /// every range it reads.
    /// </summary>
    private void EnsureCapacity(int inCount, int frames)
    {
        if (_mainL.Length >= inCount && _dryL.Length >= frames)
        {
            return;
        }

        _mainL = new float[inCount];
        _mainR = new float[inCount];
        _delayInL = new float[inCount];
        _delayInR = new float[inCount];
        _reverbInL = new float[inCount];
        _reverbInR = new float[inCount];
        _dryL = new float[frames];
        _dryR = new float[frames];
        _dlyL = new float[frames];
        _dlyR = new float[frames];
        _revL = new float[frames];
        _revR = new float[frames];
    }

    /// <summary>
    /// Call before feeding audio unrelated to the previous block; otherwise echoes, the reverb tail
    /// and filter ringing carry across.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_echoL);
        Array.Clear(_echoR);
        _echoLowL = _echoLowR = 0f;
        _envelope = 0f;
        _mainDecimator.Reset();
        _delayDecimator.Reset();
        _reverbDecimator.Reset();
        // The reverb tail and the channels' filter history belong to the earlier audio too.
        _reverb = new StereoReverb(_rate);
        foreach (Biquad? filter in _highPass.Concat(_lowShelf).Concat(_highShelf))
        {
            filter?.Reset();
        }
    }

    /// <summary>
    /// Mixes one chip block. The chip input buffers (planar, one float per internal-rate
    /// sample, no gain applied) are mixed at <c>rate × oversample</c>: conditioning,
    /// shelving, saturation and the delay/reverb bus sends all happen there. The buses are
    /// then decimated, and the reverb, echo and the glue/limiter tail run at the native rate.
    /// </summary>
    public void Process(IReadOnlyList<float[]> channels, int inCount, int frames, float masterGain,
                        float[] channelGain, float[] outL, float[] outR)
    {
        EnsureCapacity(inCount, frames);
        Array.Clear(_mainL, 0, inCount);
        Array.Clear(_mainR, 0, inCount);
        Array.Clear(_delayInL, 0, inCount);
        Array.Clear(_delayInR, 0, inCount);
        Array.Clear(_reverbInL, 0, inCount);
        Array.Clear(_reverbInR, 0, inCount);

        for (int channel = 0; channel < 8; channel++)
        {
            ChannelMix mix = _plan.Channels[channel];
            // A channel with zero or negative gain is skipped entirely, so its filters do not
            // advance during that block.
            if (mix.Role == ChannelRole.Silent || channelGain[channel] <= 0f)
            {
                continue;
            }

            float[] source = channels[channel];
            float gain = _gain[channel] * masterGain * channelGain[channel];
            Biquad? highPass = _highPass[channel];
            Biquad? lowShelf = _lowShelf[channel];
            Biquad? highShelf = _highShelf[channel];
            float drive = _drive[channel];
            // Saturation is tanh(v·g)/g with g = 1 + 8·drive. Small signals pass at about unity
            // gain, while the output magnitude never exceeds 1/g; drive 0.5 gives g = 5 and a
            // bound of 0.2.
            double driveGain = 1.0 + drive * 8.0;
            float panL = _panLeft[channel];
            float panR = _panRight[channel];
            float delaySend = mix.DelaySend;
            float reverbSend = mix.ReverbSend;
            for (int index = 0; index < inCount; index++)
            {
                // Gains are applied before filtering, so master and channel gain set how hard the
                // saturator is driven. highPass is non-null here because every non-silent channel
                // got one in the constructor.
                double value = highPass!.Process(source[index] * gain);
                if (lowShelf is not null)
                {
                    value = lowShelf.Process(value);
                }

                if (highShelf is not null)
                {
                    value = highShelf.Process(value);
                }

                if (drive > 0)
                {
                    value = Math.Tanh(value * driveGain) / driveGain;
                }

                float signal = (float)value;
                float valueL = signal * panL;
                float valueR = signal * panR;
                _mainL[index] += valueL;
                _mainR[index] += valueR;
                if (delaySend > 0f)
                {
                    _delayInL[index] += valueL * delaySend;
                    _delayInR[index] += valueR * delaySend;
                }

                if (reverbSend > 0f)
                {
                    _reverbInL[index] += valueL * reverbSend;
                    _reverbInR[index] += valueR * reverbSend;
                }
            }
        }

        _mainDecimator.Process(_mainL, _mainR, inCount, _dryL, _dryR, frames);
        _delayDecimator.Process(_delayInL, _delayInR, inCount, _dlyL, _dlyR, frames);
        _reverbDecimator.Process(_reverbInL, _reverbInR, inCount, _revL, _revR, frames);
        // The reverb bus goes through the reverb with a mix argument of 1, and the same arrays are
        // then read below as the reverb return.
        _reverb.Process(_revL, _revR, frames, 1f);

        for (int index = 0; index < frames; index++)
        {
            // Cross-fed echo with one-pole damping in the feedback path.
            float echoReadL = _echoL[_echoIndexL];
            float echoReadR = _echoR[_echoIndexR];
            _echoLowL += (echoReadL - _echoLowL) * _echoDamping;
            _echoLowR += (echoReadR - _echoLowR) * _echoDamping;
            // Each line stores its own send plus the opposite line's damped output times 0.38.
            // Repeats therefore alternate sides and are scaled down and low-passed on every pass.
            _echoL[_echoIndexL] = _dlyL[index] + DelayFeedback * _echoLowR;
            _echoR[_echoIndexR] = _dlyR[index] + DelayFeedback * _echoLowL;
            _echoIndexL = (_echoIndexL + 1) % _echoL.Length;
            _echoIndexR = (_echoIndexR + 1) % _echoR.Length;

            // With dryL 1 and dryR 0, mid is 0.5 and side is 0.59, giving 1.09 and −0.09 before
            // the returns are added.
            float mid = (_dryL[index] + _dryR[index]) * 0.5f;
            float side = (_dryL[index] - _dryR[index]) * 0.5f * StereoWidth;
            float wetL = mid + side + echoReadL * DelayReturn + _revL[index] * ReverbReturn;
            float wetR = mid - side + echoReadR * DelayReturn + _revR[index] * ReverbReturn;

            float level = Math.Max(Math.Abs(wetL), Math.Abs(wetR));
            _envelope += (level - _envelope) * (level > _envelope ? _attack : _release);
            float reduction = 1f;
            // Above 0.35 the envelope is scaled by (env/0.35)^(−2/3), a 3:1 ratio. An envelope of
            // 0.7 gets a factor of 0.63 and comes out near 0.44, before the 2.6 makeup gain.
            if (_envelope > 0.35f)
            {
                reduction = (float)Math.Pow(_envelope / 0.35f, -2.0 / 3.0);
            }

            wetL *= reduction * Makeup;
            wetR *= reduction * Makeup;
            outL[index] = SoftLimit(wetL);
            outR[index] = SoftLimit(wetR);
        }
    }

    /// <summary>
    /// Roughly linear for small input; the output magnitude always stays below the 0.95 ceiling.
    /// </summary>
    private static float SoftLimit(float x) => Ceiling * (float)Math.Tanh(x / Ceiling);
}
