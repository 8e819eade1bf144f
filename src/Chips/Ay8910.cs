/*
 * Emulates a three-channel tone, noise and envelope sound generator, turning register writes into
 * per-sample channel levels. Write masks each value, stores it and decodes it into tone periods,
 * mixer flags, volumes and envelope settings. Render or RenderSample then calls UpdateOutput once
 * per sample. UpdateOutput turns a fixed-point accumulator into whole chip steps and advances the
 * envelope, the noise generator and the three tone counters by that shared count. Reset clears the
 * registers and all generator state but keeps Clock and SampleRate.
 */
namespace Garmetix.MsxAudio.Chips;

/// <summary>
/// Emulation of the AY-3-8910 PSG: three tone channels, a noise generator
/// and an envelope generator.
/// </summary>
/// <remarks>
/// The chip steps at clock / 8; each output sample advances it by
/// clock / (8 * SampleRate) steps, kept as 8.24 fixed point.
/// </remarks>
public sealed class Ay8910
{
    private const int FractionBits = 24;
    private static readonly int[] VolumeAy = BuildVolumeAy();
    // Register bit-masks.
    private static readonly byte[] RegisterMask =
    [
        0xFF, 0x0F, 0xFF, 0x0F, 0xFF, 0x0F, 0x1F, 0x3F,
        0x1F, 0x1F, 0x1F, 0xFF, 0xFF, 0x0F, 0xFF, 0xFF,
    ];

    private readonly byte[] _reg = new byte[16];

    // chip steps per output sample, 8.24 fixed point
    private uint _baseCount;
    private uint _baseIncr;
    private readonly uint[] _count = new uint[3];
    private readonly int[] _freq = new int[3];
    private readonly bool[] _edge = new bool[3];
    private readonly int[] _volume = new int[3];
    private readonly bool[] _toneDisabled = new bool[3];
    private readonly bool[] _noiseDisabled = new bool[3];
    private readonly int[] _output = new int[3];

    private int _noiseSeed = 0xffff;
    private int _noiseCount = 64;
    private int _noiseFreq;

    private int _envPtr;
    private int _envFreq;
    private int _envCount;
    private bool _envPause = true;
    private bool _envRising;
    private bool _envContinue;
    private bool _envAlternate;
    private bool _envHold;

    public Ay8910(double clock = 1_789_772.5, double sampleRate = 192000)
    {
        if (clock <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clock));
        }

        SetClock(clock, sampleRate);
        Reset();
    }

    public double Clock { get; private set; }
    public double SampleRate { get; private set; }

    /// <summary>
    /// Sets the chip clock and the output sample rate.
    /// </summary>
    public void SetClock(double clock, double sampleRate)
    {
        if (clock <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clock));
        }

        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        Clock = clock;
        SampleRate = sampleRate;
        // With the default 1,789,772.5 Hz clock at 192000 Hz this is about 1.165 chip steps per
        // sample, so _baseIncr is about 19.55 million.
        _baseIncr = (uint)(clock * (1 << FractionBits) / (8 * sampleRate));
    }

    public void Reset()
    {
        _baseCount = 0;
        Array.Clear(_reg);
        for (int channel = 0; channel < 3; ++channel)
        {
            // Bit 12 starts set, so the first UpdateOutput already processes a period edge for
            // each channel.
            _count[channel] = 0x1000;
            _freq[channel] = 0;
            _edge[channel] = false;
            _volume[channel] = 0;
            _toneDisabled[channel] = false;
            _noiseDisabled[channel] = false;
            _output[channel] = 0;
        }

        _noiseSeed = 0xffff;
        _noiseCount = 64;
        _noiseFreq = 0;
        _envPtr = 0;
        _envFreq = 0;
        _envCount = 0;
        _envPause = true;
        _envRising = false;
        _envContinue = false;
        _envAlternate = false;
        _envHold = false;
    }

    public void Write(int register, int value)
    {
        if (register is < 0 or > 15)
        {
            return;
        }

        // Unused bits are dropped before storing; for example, register 1 keeps only its low four
        // bits.
        value &= RegisterMask[register];
        _reg[register] = (byte)value;

        switch (register)
        {
            // tone generator A, B, C
            case 0:
            case 1:
            case 2:
            case 3:
            case 4:
            case 5:
            {
                int channel = register >> 1;
                // Fine and coarse registers combine into a 12-bit period: 0x34 in register 0 and
                // 0x12 in register 1 give 0x234.
                _freq[channel] = ((_reg[channel * 2 + 1] & 0x0f) << 8) | _reg[channel * 2];
                break;
            }

            // noise generator
            case 6:
                // The 5-bit noise period is doubled and becomes the amount subtracted from
                // _noiseCount on each noise shift.
                _noiseFreq = (value & 0x1f) << 1;
                break;

            // mixer control
            case 7:
                _toneDisabled[0] = (value & 0x01) != 0;
                _toneDisabled[1] = (value & 0x02) != 0;
                _toneDisabled[2] = (value & 0x04) != 0;
                _noiseDisabled[0] = (value & 0x08) != 0;
                _noiseDisabled[1] = (value & 0x10) != 0;
                _noiseDisabled[2] = (value & 0x20) != 0;
                break;

            // amplitude control A, B, C
            case 8:
            case 9:
            case 10:
                // Doubling moves the envelope-mode bit to bit 5, which UpdateOutput tests, and
                // turns the 4-bit level into an even index from 0 to 30 into VolumeAy.
                _volume[register - 8] = value << 1;
                break;

            // envelope generator
            case 11:
            case 12:
                _envFreq = (_reg[12] << 8) | _reg[11];
                // The counter sits envFreq below 0x10000, so the first envelope step comes after
                // envFreq chip steps.
                _envCount = 0x10000 - _envFreq;
                break;

            // envelope shape
            case 13:
            {
                _envContinue = (value >> 3 & 1) != 0;
                _envRising = (value >> 2 & 1) != 0;
                _envAlternate = (value >> 1 & 1) != 0;
                _envHold = (value & 1) != 0;
                _envPause = false;
                _envCount = 0x10000 - _envFreq;
                // A shape write restarts the envelope at the bottom when rising, or at the top
                // when falling.
                _envPtr = _envRising ? 0 : 31;
                break;
            }
        }
    }

    /// <summary>Latest rendered value of a channel.</summary>
    public int GetOutput(int channel) => _output[channel];

    /// <summary>
    /// Advances the chip by one output sample and stores each channel's
    /// level at <paramref name="index"/> of the buffers given.
    /// </summary>
    public void RenderSample(float[]? ch0, float[]? ch1, float[]? ch2, int index)
    {
        UpdateOutput();
        if (ch0 != null)
        {
            ch0[index] = _output[0];
        }

        if (ch1 != null)
        {
            ch1[index] = _output[1];
        }

        if (ch2 != null)
        {
            ch2[index] = _output[2];
        }
    }

    public void Render(float[] ch0, float[] ch1, float[] ch2, int count)
        => Render(ch0, ch1, ch2, 0, count);

    /// <summary>Render variant writing from <paramref name="offset"/> on.</summary>
    public void Render(float[] ch0, float[] ch1, float[] ch2, int offset, int count)
    {
        // Buffers are checked once up front, so a short buffer throws before any sample is written
        // or chip state advances.
        if (ch0.Length < offset + count || ch1.Length < offset + count || ch2.Length < offset + count)
        {
            throw new ArgumentException("channel buffers smaller than the requested count", nameof(count));
        }

        for (int i = offset; i < offset + count; ++i)
        {
            UpdateOutput();
            ch0[i] = _output[0];
            ch1[i] = _output[1];
            ch2[i] = _output[2];
        }
    }

    private void UpdateOutput()
    {
        _baseCount += _baseIncr;
        // Only whole steps are used; the 24-bit fraction carries into the next sample.
        int steps = (int)(_baseCount >>> FractionBits);
        _baseCount &= (1u << FractionBits) - 1;

        _envCount += steps;
        // A short envelope period can take several steps within one sample. When the period is 0,
        // the loop subtracts 1 so that it still ends.
        while (_envCount >= 0x10000)
        {
            if (!_envPause)
            {
                _envPtr += _envRising ? 1 : -1;
                _envPtr &= 63;
            }

            // Bit 5 shows that the pointer has left 0..31: rising past 31 gives 32, and falling
            // below 0 gives 63. For a rising shape with hold and no alternate, direction flips,
            // the pointer is set to 31 and the envelope pauses at the top.
            if ((_envPtr & 32) != 0)
            {
                if (_envContinue)
                {
                    if (_envAlternate != _envHold)
                    {
                        _envRising = !_envRising;
                    }

                    if (_envHold)
                    {
                        _envPause = true;
                    }

                    _envPtr = _envRising ? 0 : 31;
                }
                else
                {
                    _envPause = true;
                    _envPtr = 0;
                }
            }

            // Subtracting the period instead of clearing the counter keeps any surplus steps for
            // the next envelope tick.
            _envCount -= _envFreq != 0 ? _envFreq : 1;
        }

        _noiseCount += steps;
        // Bit 6 triggers at most one noise shift per sample. _noiseCount starts at 64, so the
        // first sample shifts.
        if ((_noiseCount & 64) != 0)
        {
            if ((_noiseSeed & 1) != 0)
            {
                // The seed is a linear feedback shift register. When its low bit is set, it is
                // XORed with 0x24000 before shifting right.
                _noiseSeed ^= 0x24000;
            }

            _noiseSeed >>= 1;
            _noiseCount -= _noiseFreq != 0 ? _noiseFreq : 2;
        }

        int noise = _noiseSeed & 1;
        for (int ch = 0; ch < 3; ++ch)
        {
            _count[ch] += (uint)steps;
            // Bit 12 of the counter marks a half-period edge. Subtracting the period, rather than
            // clearing the counter, keeps leftover steps.
            if ((_count[ch] & 0x1000) != 0)
            {
                if (_freq[ch] > 1)
                {
                    _edge[ch] = !_edge[ch];
                    _count[ch] -= (uint)_freq[ch];
                }
                else
                {
                    // period 0 or 1, the tone output stays high
                    _edge[ch] = true;
                }
            }

            int output = 0;
            // A disabled tone or noise source counts as high, so a channel sounds only when every
            // enabled source is high.
            if ((_toneDisabled[ch] || _edge[ch])
                && (_noiseDisabled[ch] || noise != 0))
            {
                // Shifting by 5 scales the table's maximum of 255 to 8160.
                output = (_volume[ch] & 32) != 0
                    ? VolumeAy[_envPtr]
                    : VolumeAy[_volume[ch] & 31];
                output <<= 5;
            }

            _output[ch] = output;
        }
    }

    /// <summary>
    /// The 32 entries come in equal pairs, indexed by the envelope pointer (0..31) or by the
    /// doubled fixed volume.
    /// </summary>
    private static int[] BuildVolumeAy()
    {
        return
        [
            0, 0, 3, 3, 4, 4, 6, 6,
            9, 9, 13, 13, 18, 18, 29, 29,
            34, 34, 55, 55, 77, 77, 98, 98,
            130, 130, 166, 166, 208, 208, 255, 255,
        ];
    }
}
