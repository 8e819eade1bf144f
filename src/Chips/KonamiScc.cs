namespace Garmetix.MsxAudio.Chips;

/// <summary>
/// Emulation of the Konami SCC wavetable sound chip: five channels, each
/// playing a 32-sample waveform of signed 8-bit values.
/// </summary>
public sealed class KonamiScc
{
    private const int FreqBits = 16;
    private const int Channels = 5;

    /// <summary>
    /// Waveform memory, 32 samples per channel. Writes at 0x60 and above go
    /// to both the fourth and the fifth channel.
    /// </summary>
    private readonly sbyte[] _wave = new sbyte[32 * Channels];

    private readonly Channel[] _channels = new Channel[Channels];
    private int _test;

    public KonamiScc(double clock = 1.7897725e6, double sampleRate = 192000)
    {
        if (clock <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clock));
        }

        Clock = clock;
        SampleRate = sampleRate;
        Reset();
    }

    public double Clock { get; }
    public double SampleRate { get; private set; }

    /// <summary>
    /// Sets the output sample rate.
    /// </summary>
    public void SetSampleRate(double sampleRate)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        SampleRate = sampleRate;
    }

    public void Reset()
    {
        Array.Clear(_wave);
        for (int i = 0; i < Channels; ++i)
        {
            // This clears counter, frequency, volume, key and mute on every channel.
            _channels[i] = default;
        }

        _test = 0;
    }

    /// <summary>
    /// Register write, dispatched by port.
    /// </summary>
    public void Write(int port, int register, int value)
    {
        // Ports 0 and 4 both reach waveform memory; any other port is ignored.
        switch (port)
        {
            case 0: // waveform memory
                WriteWave(register, value);
                break;
            case 1: // frequency
                WriteFrequency(register, value);
                break;
            case 2: // volume
                WriteVolume(register, value);
                break;
            case 3: // KeyOnOff
                WriteKeyOnOff(value);
                break;
            case 4: // waveform memory
                WriteWave(register, value);
                break;
            case 5: // test mode
                _test = value & 0xff;
                break;
        }
    }

    /// <summary>
    /// Offsets below 0x60 address channels 0 to 2 directly.
    /// </summary>
    private void WriteWave(int offset, int value)
    {
        // test bits can lock the waveform memory
        if ((_test & 0x40) != 0
            || ((_test & 0x80) != 0 && offset >= 0x60))
        {
            return;
        }

        // writes at 0x60 and above go to the fourth and fifth channel
        if (offset >= 0x60)
        {
            // Only the low five bits pick the sample, so 0x65 and 0x85 both write sample 5 of
            // channels 3 and 4.
            _wave[0x60 + (offset & 0x1f)] = unchecked((sbyte)value);
            _wave[0x80 + (offset & 0x1f)] = unchecked((sbyte)value);
        }
        else
        {
            // For example, 0x45 is channel 2, sample 5.
            _wave[(offset >> 5) * 32 + (offset & 0x1f)] = unchecked((sbyte)value);
        }
    }

    private void WriteFrequency(int offset, int value)
    {
        // Each channel has two registers: the low byte at the even offset and the high four bits
        // at the odd one. Offsets 10 and up are ignored.
        int channel = offset >> 1;
        if (channel >= Channels)
        {
            return;
        }

        if ((offset & 1) != 0)
        {
            // Odd 0x01 together with even 0x00 gives 0x100.
            _channels[channel].Frequency =
                (_channels[channel].Frequency & 0xff)
                | ((value << 8) & 0xf00);
        }
        else
        {
            _channels[channel].Frequency =
                (_channels[channel].Frequency & 0xf00) | (value & 0xff);
        }

        // a frequency write clears the counter's fraction bits
        _channels[channel].Counter &= 0xffff0000;

        // Test bit 0x20 presets the whole counter to all ones.
        if ((_test & 0x20) != 0)
        {
            _channels[channel].Counter = uint.MaxValue;
        }
        else if (_channels[channel].Frequency < 9)
        {
            // small frequencies don't reset the counter
            _channels[channel].Counter |= 0xffff;
        }
    }

    private void WriteVolume(int offset, int value)
    {
        // Only the low three bits select the channel, so offset 0x0A writes channel 2 and
        // selections 5 to 7 are dropped.
        int channel = offset & 7;
        if (channel >= Channels)
        {
            return;
        }

        _channels[channel].Volume = value & 0xf;
    }

    private void WriteKeyOnOff(int value)
    {
        // Bit i keys channel i. One write sets all five, and bits 5 to 7 are ignored.
        for (int i = 0; i < Channels; ++i)
        {
            _channels[i].Key = (value & 1) != 0;
            value >>= 1;
        }
    }

    /// <summary>
    /// Mutes or unmutes one channel.
    /// </summary>
    public void SetMute(int channel, bool muted)
    {
        if (channel is < 0 or >= Channels)
        {
            return;
        }

        _channels[channel].Muted = muted ? 1 : 0;
    }

    /// <summary>
    /// The index wraps into 0..31, and a channel outside 0..4 reads as 0.
    /// </summary>
    public int GetWaveSample(int channel, int index)
        => channel is >= 0 and < Channels ? _wave[channel * 32 + (index & 0x1f)] : 0;

    /// <summary>
    /// Renders <paramref name="count"/> samples into
    /// <paramref name="channels"/>, starting at index 0.
    /// </summary>
    public void Render(float[][] channels, int count) => Render(channels, 0, count);

    /// <summary>
    /// Renders <paramref name="count"/> samples into <paramref name="channels"/> from
    /// <paramref name="offset"/> on. Each channel steps through its 32 samples at
    /// Clock / (16 × (Frequency + 1)) Hz, scaled by its volume, and is silent while keyed off,
    /// muted or at a period of 8 or less, as the chip is; a full-volume channel peaks near the
    /// PSG's 8160.
    /// </summary>
    public void Render(float[][] channels, int offset, int count)
    {
        for (int channel = 0; channel < Channels; ++channel)
        {
            ref Channel state = ref _channels[channel];
            float[] output = channels[channel];
            // Wave samples advanced per output sample, in 16.16 fixed point.
            uint step = (uint)(2 * Clock * (1 << FreqBits) / ((state.Frequency + 1) * SampleRate));
            bool audible = state.Key && state.Muted == 0 && state.Frequency > 8;
            for (int i = offset; i < offset + count; ++i)
            {
                state.Counter += step;
                int sample = _wave[channel * 32 + (int)((state.Counter >> FreqBits) & 0x1f)];
                output[i] = audible ? sample * state.Volume * 4 : 0f;
            }
        }
    }

    // Per-channel state; Counter is 16.16 fixed point.
    private struct Channel
    {
        public uint Counter;
        public int Frequency;
        public int Volume;
        public bool Key;
        public int Muted; // 1 when muted
    }
}
