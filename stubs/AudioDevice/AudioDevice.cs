// Stand-in for the sound card that `msxaudio play` plays through: this machine has no audio
// device, so the buffers the device pulls from the engine are written to a 16-bit PCM WAV file
// (AudioExporter.ToWav) instead of to speakers.
using Garmetix.MsxAudio.Export;
using Garmetix.MsxAudio.Mixing;

namespace Garmetix.MsxAudio.Playback;

/// <summary>
/// An audio output that pulls interleaved stereo buffers from a render callback, as a sound
/// card's mix callback would, and keeps them in a WAV file.
/// </summary>
public sealed class AudioDevice(string path, int sampleRate)
{
    /// <summary>The frames the device asks for at a time.</summary>
    public const int BufferFrames = 1024;

    /// <summary>Pulls <paramref name="seconds"/> of sound from <paramref name="render"/>, then writes the file.</summary>
    public void Play(Action<float[], int> render, double seconds)
    {
        int total = (int)Math.Round(seconds * sampleRate);
        float[] buffer = new float[BufferFrames * 2];
        short[] samples = new short[total * 2];
        float peak = 0f;
        for (int done = 0; done < total; done += BufferFrames)
        {
            int frames = Math.Min(BufferFrames, total - done);
            render(buffer, frames);
            for (int i = 0; i < frames * 2; i++)
            {
                float value = Math.Clamp(buffer[i], -1f, 1f);
                peak = Math.Max(peak, Math.Abs(value));
                samples[done * 2 + i] = (short)Math.Round(value * 32767f);
            }
        }

        File.WriteAllBytes(path, AudioExporter.ToWav(new RenderedAudio(samples, sampleRate, 2, peak)));
    }
}
