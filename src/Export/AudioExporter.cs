using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Export;

/// <summary>
/// Writes rendered audio out as files, for playing it from somewhere that does not
/// synthesise audio itself.
///
/// <para>
/// A looping song is rendered as its head plus repeated passes of the loop, and the
/// tail of the result is faded out so the file ends in silence.
/// </para>
/// </summary>
public static class AudioExporter
{
    /// <summary>
    /// Renders a song and trims it at its release, so the file does not carry minutes
    /// of silence.
    /// </summary>
    public static RenderedAudio Render(VgmFile vgm, AudioProfile profile, int sampleRate = 48000,
                                       int loops = 2, double fadeSeconds = 3)
    {
        ArgumentNullException.ThrowIfNull(vgm);
        ArgumentNullException.ThrowIfNull(profile);
        // A zero or negative count still gives the head once.
        loops = Math.Max(1, loops);

        if (!vgm.HasLoop)
        {
            // A one-shot: render it whole but cut the dead air off the end.
            double end = MsxSoundRenderer.FindAudibleEnd(vgm, 0.6);
            // At least 0.2 seconds is rendered, so a file that is silent from the start still
            // yields a short clip.
            return MsxSoundRenderer.Render(vgm, profile, sampleRate, 0, Math.Max(0.2, end));
        }

        double start = vgm.LoopStartSeconds;
        double length = vgm.LoopSeconds;

        // Head + (loops - 1) passes of the loop. The passes are rendered once on their
        // own, measured from the loop point, and then copied as often as needed.
        RenderedAudio head = MsxSoundRenderer.Render(vgm, profile, sampleRate, 0, start + length);
        int channels = head.Channels;
        int headSamples = head.Samples.Length;
        short[]? pass = null;
        if (loops > 1)
        {
            pass = MsxSoundRenderer.Render(vgm, profile, sampleRate, start, length).Samples;
        }

        short[] samples = new short[headSamples + (loops - 1) * (pass != null ? pass.Length : 0)];
        Array.Copy(head.Samples, samples, headSamples);

        int at = headSamples;
        for (int i = 1; i < loops && pass != null; i++)
        {
            Array.Copy(pass, 0, samples, at, pass.Length);
            at += pass.Length;
        }

        ApplyFade(samples, channels, sampleRate, fadeSeconds);

        return new RenderedAudio(samples, sampleRate, channels, Peak(samples));
    }

    /// <summary>
    /// A cosine fade over the last <paramref name="fadeSeconds"/>, so the file ends in
    /// silence.
    /// </summary>
    private static void ApplyFade(short[] samples, int channels, int sampleRate, double fadeSeconds)
    {
        int frames = samples.Length / channels;
        // At 48000 Hz the default 3 seconds is 144000 frames. A file shorter than that is faded
        // over its whole length.
        int fade = Math.Min(frames, (int)Math.Round(fadeSeconds * sampleRate));
        if (fade <= 0)
        {
            return;
        }

        int firstFadedFrame = frames - fade;

        for (int i = 0; i < fade; i++)
        {
            // 1 at the head end of the fade, falling towards 0 at the last sample.
            double gain = 0.5 * (1 + Math.Cos(Math.PI * i / fade));

            for (int c = 0; c < channels; c++)
            {
                int index = (firstFadedFrame + i) * channels + c;
                samples[index] = (short)Math.Round(samples[index] * gain);
            }
        }
    }

    private static float Peak(short[] samples)
    {
        int peak = 0;
        foreach (short s in samples)
        {
            peak = Math.Max(peak, Math.Abs((int)s));
        }
        // Divided by 32768, so a full-scale negative sample reads as 1.0.
        return peak / 32768f;
    }

    /// <summary>
    /// Wraps interleaved 16-bit PCM in a 44-byte WAVE header.
    /// </summary>
    public static byte[] ToWav(RenderedAudio audio)
    {
        ArgumentNullException.ThrowIfNull(audio);

        int dataSize = audio.Samples.Length * sizeof(short);

        using MemoryStream stream = new(44 + dataSize);
        using BinaryWriter writer = new(stream);

        void Tag(string text) => writer.Write(System.Text.Encoding.ASCII.GetBytes(text));

        Tag("RIFF");
        // RIFF size counts everything after these 8 bytes: 4 for WAVE, 24 for the fmt chunk and 8
        // for the data header, plus the samples.
        writer.Write(36 + dataSize);
        Tag("WAVE");

        Tag("fmt ");
        writer.Write(16);                               // PCM chunk size
        writer.Write((short)1);                         // integer PCM
        writer.Write((short)audio.Channels);
        writer.Write(audio.SampleRate);
        // Byte rate, for example 48000 * 2 * 2 = 192000 for 48 kHz stereo.
        writer.Write(audio.SampleRate * audio.Channels * sizeof(short));
        // Block align is bytes per frame, 4 for stereo.
        writer.Write((short)(audio.Channels * sizeof(short)));
        writer.Write((short)16);

        Tag("data");
        writer.Write(dataSize);
        writer.Write(audio.ToPcmBytes());
        writer.Flush();

        return stream.ToArray();
    }
}
