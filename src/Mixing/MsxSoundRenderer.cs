/*
 * Drives an AY-3-8910 and a five-channel SCC emulation from a VGM event list at sampleRate ×
 * oversample, in blocks of 2048 output frames. Inside each block the chips render in runs that
 * stop at the next register write, so every write lands on its exact oversampled frame. Each block
 * is mixed either by an AutoMixProcessor or by fixed gain and pan followed by a FirDecimator. The
 * fixed path then takes optional high-pass, low-pass and reverb over the whole native-rate buffer,
 * and the extract is peak-normalised to interleaved 16-bit stereo.
 */
using System;
using Garmetix.MsxAudio.Chips;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Mixing;

/// <summary>
/// Renders a VGM song through MSX sound chip emulation: the AY-3-8910 (SSG/PSG) and the
/// Konami SCC. The chips are oversampled and folded down with a fused FIR low-pass and
/// decimation stage, then optionally filtered, reverberated and peak-normalised; with
/// automatic mixing enabled the channels go through the automatic mixer instead.
/// </summary>
public static class MsxSoundRenderer
{
    /// <summary>The Konami SCC clock.</summary>
    public const double SccClock = 1789772.5;

    /// <summary>Renders the song (or an extract of it) to normalised 16-bit stereo PCM.</summary>
    public static RenderedAudio Render(VgmFile vgm, AudioProfile profile, int sampleRate = 48000,
        double startSeconds = 0.0, double durationSeconds = 0.0)
    {
        ArgumentNullException.ThrowIfNull(vgm);
        ArgumentNullException.ThrowIfNull(profile);
        if (sampleRate < 8000)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        if (startSeconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startSeconds));
        }

        // The factor is held to 1–16; at 48000 Hz with a factor of 4, the chips run at 192000 Hz.
        int oversample = Math.Clamp(profile.Oversample, 1, 16);
        double internalRate = (double)sampleRate * oversample;
        if (durationSeconds <= 0)
        {
            // A zero or negative duration means the rest of the song, but at least 50 ms.
            durationSeconds = Math.Max(0.05, vgm.TotalSeconds - startSeconds);
        }

        int startFrame = (int)Math.Round(startSeconds * sampleRate);
        int frames = Math.Max(1, (int)Math.Round(durationSeconds * sampleRate));
        int stopFrame = startFrame + frames;

        var psg = new Ay8910(vgm.AyClock, internalRate);
        var scc = new KonamiScc(SccClock, internalRate);
        var psgPan = BuildPan(profile.PsgPan, 3);
        var sccPan = BuildPan(profile.SccPan, 5);

        const int block = 2048;
        float[][] psgBuffers = [new float[block * oversample],
                                     new float[block * oversample],
                                     new float[block * oversample]];
        float[][] sccBuffers = [new float[block * oversample],
                                     new float[block * oversample],
                                     new float[block * oversample],
                                     new float[block * oversample],
                                     new float[block * oversample]];
        var fullL = new float[block * oversample];
        var fullR = new float[block * oversample];
        var outL = new float[block];
        var outR = new float[block];
        // Rendering starts at frame 0 and runs to stopFrame, so every register write before the
        // extract is applied and the chip and filter state is settled. Only frames from startFrame
        // on reach the output.
        var totalL = new float[stopFrame];
        var totalR = new float[stopFrame];
        var decimator = new FirDecimator(oversample);

        var events = vgm.Events;
        int eventIndex = 0;
        long chipInternal = 0L;
        int rendered = 0;
        double master = profile.MasterGain;
        float psgGain = profile.PsgGain;
        float sccGain = profile.SccGain;
        var autoMix = profile.AutoMix ? new AutoMixProcessor(AutoMixAnalyzer.Analyze(vgm), oversample, sampleRate) : null;
        // These are the same arrays as psgBuffers and sccBuffers, so chip output reaches the auto
        // mixer without copying. Channels 0–2 are PSG and 3–7 are SCC, matching autoGains.
        float[][] autoChannels =
        [
            ..psgBuffers, ..sccBuffers
        ];
        float[] autoGains = [psgGain, psgGain, psgGain, sccGain, sccGain, sccGain, sccGain, sccGain];
        while (rendered < stopFrame)
        {
            int blockFrames = Math.Min(block, stopFrame - rendered);
            int internalNeeded = blockFrames * oversample;

            // Sync chips to events, rendering contiguous blocks between register writes.
            int done = 0;
            while (done < internalNeeded)
            {
                long nextEvent = long.MaxValue;
                if (eventIndex < events.Count)
                {
                    nextEvent = EventInternalFrame(events[eventIndex].Sample, internalRate);
                }

                long untilEvent = nextEvent - chipInternal;
                // Applies every event due at or before the current frame, then loops to find the
                // next pending event.
                if (untilEvent <= 0)
                {
                    while (eventIndex < events.Count &&
                           EventInternalFrame(events[eventIndex].Sample, internalRate) <= chipInternal)
                    {
                        var e = events[eventIndex++];
                        if (e.Kind == VgmEventKind.Psg)
                        {
                            psg.Write(e.P0, e.P1);
                        }
                        else
                        {
                            scc.Write(e.P0, e.P1, e.P2);
                        }
                    }

                    continue;
                }

                // Renders up to the next event or the end of the block, whichever comes first,
                // writing at offset done.
                int run = (int)Math.Min(internalNeeded - done, untilEvent);
                psg.Render(psgBuffers[0], psgBuffers[1], psgBuffers[2], done, run);
                scc.Render(sccBuffers, done, run);
                done += run;
                chipInternal += run;
            }

            if (autoMix is not null)
            {
                autoMix.Process(autoChannels, internalNeeded, blockFrames, (float)master, autoGains, outL, outR);
                Array.Copy(outL, 0, totalL, rendered, blockFrames);
                Array.Copy(outR, 0, totalR, rendered, blockFrames);
                rendered += blockFrames;
            }
            else
            {
                // Combine the chip outputs at the oversampled rate: PSG gain and panning, SCC gain
                // and panning, then the fused decimate-and-filter stage.
                for (int i = 0; i < internalNeeded; i++)
                {
                    float left = 0f;
                    float right = 0f;
                    float a = psgBuffers[0][i] * psgGain;
                    float b = psgBuffers[1][i] * psgGain;
                    float c = psgBuffers[2][i] * psgGain;
                    left += a * psgPan[0].L + b * psgPan[1].L + c * psgPan[2].L;
                    right += a * psgPan[0].R + b * psgPan[1].R + c * psgPan[2].R;

                    for (int k = 0; k < 5; k++)
                    {
                        float s = sccBuffers[k][i] * sccGain;
                        left += s * sccPan[k].L;
                        right += s * sccPan[k].R;
                    }

                    fullL[i] = (float)(left * master);
                    fullR[i] = (float)(right * master);
                }

                decimator.Process(fullL, fullR, internalNeeded, outL, outR, blockFrames);
                Array.Copy(outL, 0, totalL, rendered, blockFrames);
                Array.Copy(outR, 0, totalR, rendered, blockFrames);
                rendered += blockFrames;
            }
        }

        // Post-filters and reverb run only on the fixed-mix path; the auto mixer has its own
        // conditioning and reverb.
        if (profile.HighPassHz > 0 && autoMix is null)
        {
            var highPassL = Biquad.CreateHighPass(sampleRate, profile.HighPassHz, 0.707);
            var highPassR = Biquad.CreateHighPass(sampleRate, profile.HighPassHz, 0.707);
            for (int i = 0; i < stopFrame; i++)
            {
                totalL[i] = (float)highPassL.Process(totalL[i]);
                totalR[i] = (float)highPassR.Process(totalR[i]);
            }
        }

        if (profile.LowPassHz > 0 && autoMix is null)
        {
            var lowPassL = Biquad.CreateLowPass(sampleRate, profile.LowPassHz, 0.707);
            var lowPassR = Biquad.CreateLowPass(sampleRate, profile.LowPassHz, 0.707);
            for (int i = 0; i < stopFrame; i++)
            {
                totalL[i] = (float)lowPassL.Process(totalL[i]);
                totalR[i] = (float)lowPassR.Process(totalR[i]);
            }
        }

        if (profile.ReverbMix > 0 && autoMix is null)
        {
            var reverb = new StereoReverb(sampleRate);
            reverb.Process(totalL, totalR, stopFrame, Math.Min(1f, profile.ReverbMix));
        }

        float peak = 0f;
        // The peak is measured over the extract only, not over the warm-up frames.
        for (int i = startFrame; i < stopFrame; i++)
        {
            peak = Math.Max(peak, Math.Abs(totalL[i]));
            peak = Math.Max(peak, Math.Abs(totalR[i]));
        }

        float normalizeGain = 1f;
        if (profile.NormalizePeak > 0 && peak > 0.0001f)
        {
            // With a peak of 0.25 and NormalizePeak 0.9, the gain is 3.6.
            normalizeGain = profile.NormalizePeak / peak;
        }

        // Keeps the peak at or below full scale. With NormalizePeak 1.2 and a peak of 0.25 the
        // gain would be 4.8; this step lowers it to 4.
        if (peak * normalizeGain > 1f)
        {
            normalizeGain = 1f / peak;
        }

        var pcm = new short[frames * 2];
        float finalPeak = 0f;
        for (int i = 0; i < frames; i++)
        {
            float left = totalL[startFrame + i] * normalizeGain;
            float right = totalR[startFrame + i] * normalizeGain;
            left = Math.Clamp(left, -1f, 1f);
            right = Math.Clamp(right, -1f, 1f);
            finalPeak = Math.Max(finalPeak, Math.Abs(left));
            finalPeak = Math.Max(finalPeak, Math.Abs(right));
            pcm[i * 2] = (short)Math.Clamp((int)Math.Round(left * 32767f), short.MinValue, short.MaxValue);
            pcm[i * 2 + 1] = (short)Math.Clamp((int)Math.Round(right * 32767f), short.MinValue, short.MaxValue);
        }

        return new RenderedAudio(pcm, sampleRate, 2, finalPeak);
    }

    /// <summary>
    /// The audible end of the song: the last instant any channel has non-zero volume, plus a
    /// short tail.
    /// </summary>
    /// <param name="vgm">The parsed song.</param>
    /// <param name="tailSeconds">Tail to keep after the last audible instant.</param>
    public static double FindAudibleEnd(VgmFile vgm, double tailSeconds = 0.3)
    {
        ArgumentNullException.ThrowIfNull(vgm);
        var amps = new int[3];
        // Mixer value, starting with all bits set. A clear bit among bits 0–2 or 3–5 enables the
        // matching channel.
        int mix = 0x3F;
        var sccVol = new int[5];
        int enable = 0;
        long lastAudibleSample = 0L;
        foreach (var e in vgm.Events)
        {
            if (e.Kind == VgmEventKind.Psg)
            {
                byte reg = e.P0;
                if (reg == 7)
                {
                    mix = e.P1;
                }
                else if (reg >= 8 && reg <= 10)
                {
                    amps[reg - 8] = e.P1;
                }

                for (int ch = 0; ch < 3; ch++)
                {
                    // A channel counts as audible if either of its enable bits is clear and its
                    // amplitude byte is nonzero.
                    bool on = ((mix >> ch) & 1) == 0 || ((mix >> (ch + 3)) & 1) == 0;
                    if (on && amps[ch] != 0)
                    {
                        lastAudibleSample = e.Sample;
                    }
                }
            }
            else
            {
                // For SCC writes, P0 2 sets channel P1's volume from the low four bits of P2, and
                // P0 3 replaces the enable mask.
                if (e.P0 == 2 && e.P1 < 5)
                {
                    sccVol[e.P1] = e.P2 & 0x0F;
                }
                else if (e.P0 == 3)
                {
                    enable = e.P2;
                }

                for (int ch = 0; ch < 5; ch++)
                {
                    if (((enable >> ch) & 1) != 0 && sccVol[ch] != 0)
                    {
                        lastAudibleSample = e.Sample;
                    }
                }
            }
        }

        // Event positions count samples at 44100 Hz, so a last audible write at 441000 gives 10 s
        // plus the tail. The result is capped at TotalSeconds when that is positive.
        double end = lastAudibleSample / 44100.0 + tailSeconds;
        return Math.Min(end, vgm.TotalSeconds > 0 ? vgm.TotalSeconds : double.MaxValue);
    }

    /// <summary>Convenience: renders the loop region once, or the whole song if unlooped.</summary>
    public static RenderedAudio RenderForPlayback(VgmFile vgm, AudioProfile profile, int sampleRate = 48000)
    {
        if (vgm.HasLoop)
        {
            return Render(vgm, profile, sampleRate, vgm.LoopStartSeconds, vgm.LoopSeconds);
        }

        // Renders up to 1.2 s past the last event, or for TotalSeconds when there are no events.
        double end = vgm.Events.Count > 0 ? vgm.Events[vgm.Events.Count - 1].Sample / 44100.0 + 1.2 : vgm.TotalSeconds;
        return Render(vgm, profile, sampleRate, 0.0, end);
    }

    /// <summary>
    /// Sample 44100 at an internal rate of 192000 Hz becomes frame 192000.
    /// </summary>
    private static long EventInternalFrame(long sample44100, double internalRate) =>
        (long)Math.Round(sample44100 * internalRate / 44100.0);

    private static (float L, float R)[] BuildPan(float[] pan, int channels)
    {
        var gains = new (float L, float R)[channels];
        for (int i = 0; i < channels; i++)
        {
            // Channels with no pan entry sit at centre, about 0.707 on each side.
            double angle = ((i < pan.Length ? Math.Clamp(pan[i], -1f, 1f) : 0f) + 1.0) * Math.PI / 4.0; // equal-power law
            gains[i] = ((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        return gains;
    }
}
