/*
 * Holds a finished render as interleaved 16-bit samples with its rate, channel count and peak, and
 * derives the frame count, the duration and a byte form from them.
 */
namespace Garmetix.MsxAudio.Mixing;

/// <summary>Interleaved 16-bit PCM produced by a render, with its format and peak level.</summary>
public sealed class RenderedAudio
{
    public RenderedAudio(short[] samples, int sampleRate, int channels, float peak)
    {
        Samples = samples;
        SampleRate = sampleRate;
        Channels = channels;
        Peak = peak;
    }

    public short[] Samples { get; }

    public int SampleRate { get; }

    public int Channels { get; }

    public float Peak { get; }

    /// <summary>
    /// A trailing partial frame is dropped: 9600 stereo samples give 4800 frames, which is 0.1 s at
    /// 48000 Hz.
    /// </summary>
    public int Frames => Channels <= 0 ? 0 : Samples.Length / Channels;

    public double Seconds => SampleRate <= 0 ? 0.0 : (double)Frames / SampleRate;

    /// <summary>The samples as little-endian 16-bit bytes.</summary>
    public byte[] ToPcmBytes()
    {
        var bytes = new byte[Samples.Length * 2];
        for (int index = 0; index < Samples.Length; index++)
        {
            // Low byte first: −2 (0xFFFE) becomes FE then FF.
            bytes[index * 2] = (byte)(Samples[index] & 0xFF);
            bytes[index * 2 + 1] = (byte)((Samples[index] >> 8) & 0xFF);
        }

        return bytes;
    }
}
