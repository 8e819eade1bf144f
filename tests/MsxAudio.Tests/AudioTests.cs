/*
 * Checks the Konami SCC emulation, the stereo reverb, the offline renderers and exporters, and the
 * real-time playback engine. Each test builds a chip or a song, either from register events
 * through VgmFile.FromEvents or from TestSongs.Tune. It runs that through one stage, then checks
 * pitch, timing, level or stereo difference in the output buffers. Nothing is shared between
 * tests; libraries and engines are created and disposed inside each one.
 */
using Garmetix.MsxAudio.Chips;
using Garmetix.MsxAudio.Export;
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Playback;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Tests;

/// <summary>The SCC, the reverb, the renderers and exporters, and the playback engine.</summary>
public sealed class AudioTests
{
    /// <summary>An SCC channel 0 playing a square wave at volume 10, frequency register 111.</summary>
    private static KonamiScc SquareWave()
    {
        // The tests treat 192000 rendered samples as one second of output.
        KonamiScc scc = new(1789772.5, 192000);
        for (int i = 0; i < 32; i++)
        {
            // Group 0 fills channel 0's 32-step wave: sixteen steps at 127 then sixteen at -128,
            // one square cycle per pass through the table.
            scc.Write(0, i, i < 16 ? 127 : -128);
        }

        // Groups 1, 2 and 3 set channel 0's period, volume and key-on.
        scc.Write(1, 0, 111);
        scc.Write(2, 0, 10);
        scc.Write(3, 0, 1);
        return scc;
    }

    [Fact]
    public void AnSccChannelPlaysItsWaveAtItsFrequencyAndVolume()
    {
        KonamiScc scc = SquareWave();
        // There is one buffer per SCC channel.
        float[][] channels = [new float[192000], new float[192000], new float[192000], new float[192000], new float[192000]];

        scc.Render(channels, 192000);

        float[] output = channels[0];
        // Each cycle of the square wave has exactly one upward step from negative to positive, so
        // counting these over one second gives the frequency.
        int rises = Enumerable.Range(1, output.Length - 1).Count(i => output[i - 1] < 0 && output[i] > 0);
        // Clock / (16 × (111 + 1)) is 998.8 Hz.
        Assert.InRange(rises, 997, 1000);
        // The peak is the wave value times the volume times 4: 127 × 10 × 4 = 5080.
        Assert.Equal(127 * 10 * 4, output.Max());
        // Only channel 0 was keyed on, so its neighbours stay at zero.
        Assert.All(channels[1], sample => Assert.Equal(0f, sample));
    }

    [Fact]
    public void AnSccChannelKeyedOffMutedOrAtAPeriodOf8OrLessIsSilent()
    {
        KonamiScc keyedOff = SquareWave();
        keyedOff.Write(3, 0, 0);
        KonamiScc muted = SquareWave();
        muted.SetMute(0, true);
        KonamiScc lowPeriod = SquareWave();
        lowPeriod.Write(1, 0, 8);
        // The three chips share these buffers. Each one renders 500 samples into its own third,
        // starting at 0, 500 and 1000, so one assertion covers all three cases.
        float[][] channels = [new float[1500], new float[1500], new float[1500], new float[1500], new float[1500]];

        keyedOff.Render(channels, 500);
        muted.Render(channels, 500, 500);
        lowPeriod.Render(channels, 1000, 500);

        Assert.All(channels[0], sample => Assert.Equal(0f, sample));
    }

    [Fact]
    public void AnSccNoteTranscribesAtTheChipsPitch()
    {
        // Period 253 is A4 on the chip: 1789772.5 / (16 × 254) ≈ 440 Hz.
        VgmFile song = VgmFile.FromEvents(
            [new(0, VgmEventKind.Scc, 1, 0, 253), new(0, VgmEventKind.Scc, 2, 0, 15), new(0, VgmEventKind.Scc, 3, 0, 1),
             new(22050, VgmEventKind.Scc, 3, 0, 0)],
            44100);

        byte[] midi = MidiExporter.Export(song, "A4");

        // The track named "SCC 1" strikes A4 (69) on its channel 0.
        byte[] track = midi[(midi.AsSpan().IndexOf("SCC 1"u8) + 5)..];
        // The test scans every three-byte window for the note-on status 0x90 on channel 0, key
        // 0x45 (69) and velocity 0x64 (100).
        Assert.Contains(0x90_45_64, Enumerable.Range(0, track.Length - 2).Select(i => track[i] << 16 | track[i + 1] << 8 | track[i + 2]));
    }

    [Fact]
    public void ANoteReStruckInTuneAfterABentOnePlaysInTune()
    {
        // Period 251 is A4 a quarter semitone sharp and 254 is A4 in tune; the voice is quiet for
        // 0.02 s between them.
        VgmFile song = VgmFile.FromEvents(
            [new(0, VgmEventKind.Psg, 7, 0xBE, 0), new(0, VgmEventKind.Psg, 8, 15, 0), new(0, VgmEventKind.Psg, 0, 251, 0),
             new(8820, VgmEventKind.Psg, 8, 0, 0),
             new(9702, VgmEventKind.Psg, 0, 254, 0), new(9702, VgmEventKind.Psg, 8, 15, 0),
             new(18522, VgmEventKind.Psg, 8, 0, 0)],
            22050);

        // Event times count samples at 44100 Hz. The voice falls silent at 8820 (0.2 s) and
        // strikes again at 9702 (0.22 s). The same pitch returning after that short gap is
        // expected to extend one note rather than start a second.
        TranscribedNote note = Assert.Single(VgmTranscriber.Transcribe(song));

        Assert.Equal(69, note.Midi);
        // The last bend point is the re-strike at 0.22 s, and its offset of 0 returns the note to
        // true A4.
        Assert.Equal((0.22, 0.0), note.Bend![^1]);
    }

    [Fact]
    public void TheReverbMixRunsFromDryToReverbAloneAndCarriesAcrossBlocks()
    {
        // Each call returns a fresh unit impulse, so processing one buffer never changes the input
        // of another run.
        float[] Impulse()
        {
            float[] signal = new float[20000];
            signal[0] = 1f;
            return signal;
        }

        float[] dryLeft = Impulse(), dryRight = Impulse();
        // A mix of 0 must leave the input untouched.
        new StereoReverb(48000).Process(dryLeft, dryRight, 20000, 0f);
        float[] wetLeft = Impulse(), wetRight = Impulse();
        new StereoReverb(48000).Process(wetLeft, wetRight, 20000, 1f);
        // The first block of 10000 samples gets the impulse; the second block gets silence, so
        // whatever it contains is the tail carried over from the first block.
        StereoReverb blocks = new(48000);
        blocks.Process(Impulse(), Impulse(), 10000, 1f);
        float[] secondLeft = new float[10000], secondRight = new float[10000];
        blocks.Process(secondLeft, secondRight, 10000, 1f);

        Assert.Equal(Impulse(), dryLeft);
        // At a mix of 1 the dry signal is absent, so the impulse itself does not appear at sample
        // 0.
        Assert.Equal(0f, wetLeft[0]);
        Assert.Contains(wetLeft[1000..], sample => Math.Abs(sample) > 1e-4f);
        Assert.NotEqual(wetLeft, wetRight);
        // The carried tail must match the second half of the single 20000-sample run exactly.
        Assert.Equal(wetLeft[10000..], secondLeft);
    }

    [Fact]
    public void AOneShotRendersUpToItsAudibleEndAndALoopAsHeadPlusPasses()
    {
        // Half a second of notes in a five-second file.
        VgmFile clip = VgmFile.FromEvents(TestSongs.Tune(0.5).Events, 5 * 44100);
        VgmFile song = TestSongs.Tune(12);
        // The loop starts at 2 s and lasts 5 s.
        song.SetLoop(2, 5);

        RenderedAudio once = AudioExporter.Render(clip, AudioProfile.Original);
        RenderedAudio looped = AudioExporter.Render(song, AudioProfile.Remaster, loops: 2);

        // The last note starts at 0.4 s; 0.6 s of release follows it.
        Assert.Equal(1.0, once.Seconds, 2);
        // With loops: 2 the result is the 2 s head plus two 5 s passes, 12 s in all.
        Assert.Equal(2 + 5 * 2, looped.Seconds, 2);
        Assert.InRange(looped.Peak, 0.5f, 0.9f);
        // The file ends in silence after the fade.
        Assert.Equal(0, looped.Samples[^1]);
    }

    [Fact]
    public void ASteadyLevelRendersWithoutASeamBetweenBlocks()
    {
        // Tone and noise off: channel A holds a steady level, which only the high-pass moves.
        VgmFile level = VgmFile.FromEvents([new(0, VgmEventKind.Psg, 7, 0x3F, 0), new(0, VgmEventKind.Psg, 8, 15, 0)], 8820);

        // The checked frames, 1000 to 3999, span the block edge at frame 2048. Neighbouring left
        // samples may differ by at most 100, so a step at the block edge fails the test.
        short[] samples = AudioExporter.Render(level, AudioProfile.Original).Samples;

        // Blocks are 2048 frames long; the left side is every other sample.
        Assert.All(Enumerable.Range(1000, 3000), i => Assert.InRange(samples[2 * i] - samples[2 * i - 2], -100, 100));
    }

    [Fact]
    public void TheAutoMixRendersTheSongWithinFullScale()
    {
        RenderedAudio audio = MsxSoundRenderer.Render(TestSongs.Tune(3), AudioProfile.Auto);

        // The render lasts exactly as long as the 3 s song.
        Assert.Equal(3.0, audio.Seconds, 2);
        Assert.InRange(audio.Peak, 0.01f, 0.95f);
        // The plan's reverb and echo buses tell the sides apart; the plain mix of one channel
        // keeps them equal.
        Assert.Contains(Enumerable.Range(0, audio.Frames), i => audio.Samples[2 * i] != audio.Samples[2 * i + 1]);
    }

    [Fact]
    public void TheEngineLoopsASongAndEndsOneThatDoesNotLoop()
    {
        using MsxAudioLibrary library = new();
        library.AddSong("loop", "Loop", TestSongs.Tune(2), true, 0.5, 1);
        library.AddSong("once", "Once", TestSongs.Tune(0.5, name: "once"), false);
        using MsxAudioEngine engine = new(library);
        // The buffer is interleaved stereo, holding 48000 frames per Render call.
        float[] buffer = new float[48000 * 2];

        engine.PlaySong("loop");
        // Four seconds is twice the 2 s song, so the song is still playing only if it has wrapped
        // around.
        for (int second = 0; second < 4; second++)
        {
            engine.Render(buffer, 48000);
        }

        Assert.True(engine.IsPlaying);
        Assert.Contains(buffer, sample => Math.Abs(sample) > 0.01f);
        // The 0.5 s one-shot replaces the looping song and runs out well before four seconds.
        engine.PlaySong("once");
        for (int second = 0; second < 4; second++)
        {
            engine.Render(buffer, 48000);
        }

        Assert.False(engine.IsPlaying);
        Assert.Throws<ArgumentException>(() => engine.PlaySong("missing"));
    }

    [Fact]
    public void TheEnginePlaysAWavClipOfAnotherRateAndInTheExtensibleFormatAtItsOwnSpeed()
    {
        // A quarter second at 24000 Hz of a steady half-scale level, as 16-bit PCM named by the
        // extensible format's sub-format.
        using MemoryStream file = new();
        using (BinaryWriter wav = new(file, System.Text.Encoding.ASCII, true))
        {
            // The RIFF size covers "WAVE" (4 bytes), the fmt chunk with its header (8 + 40 = 48),
            // the data header (8) and 12000 data bytes.
            wav.Write("RIFF"u8); wav.Write(4 + 48 + 8 + 12000); wav.Write("WAVE"u8);
            // Format tag -2 is 0xFFFE, the extensible format. It is followed by one channel, 24000
            // Hz and 48000 bytes per second.
            wav.Write("fmt "u8); wav.Write(40); wav.Write((short)-2); wav.Write((short)1); wav.Write(24000); wav.Write(48000);
            // Block align is 2 and there are 16 bits per sample. Then come 22 extension bytes, 16
            // valid bits and channel mask 4.
            wav.Write((short)2); wav.Write((short)16); wav.Write((short)22); wav.Write((short)16); wav.Write(4);
            // The sub-format's leading 16-bit field is 1, the PCM tag, and its remaining 14 bytes
            // are written as zeros.
            wav.Write((short)1); wav.Write(new byte[14]);
            wav.Write("data"u8); wav.Write(12000);
            // 6000 mono samples at 24000 Hz make a quarter second.
            for (int i = 0; i < 6000; i++)
            {
                // 16384 is half of the 16-bit full scale of 32768, so it plays at 0.5.
                wav.Write((short)16384);
            }
        }

        using MsxAudioLibrary library = new();
        library.Manifest.Clips.Add(new MsxAudioSong { Id = "beep", Entry = "clips/beep.wav", Music = false });
        library.AddEntry("clips/beep.wav", file.ToArray());
        using MsxAudioEngine engine = new(library);
        float[] buffer = new float[48000 * 2];

        engine.PlaySample("beep");
        engine.Render(buffer, 48000);

        // A quarter second at the 48000 Hz output is 12000 frames, and both sides exceed 0.3.
        // Halving the sample count gives 12000 only if the clip is resampled to its own speed.
        Assert.Equal(12000, buffer.Count(sample => Math.Abs(sample) > 0.3f) / 2);
    }

    [Fact]
    public void TheEngineMixesEffectsOverTheMusicAndDropsTheOldestPastItsVoices()
    {
        using MsxAudioLibrary library = new();
        library.AddSong("music", "Music", TestSongs.Tune(1), false);
        library.AddClip("a", "A", TestSongs.Tune(0.5, name: "a"));
        library.AddClip("b", "B", TestSongs.Tune(0.5, cycle: 3, name: "b"));
        library.AddClip("c", "C", TestSongs.Tune(0.5, cycle: 5, name: "c"));
        using MsxAudioEngine engine = new(library) { MaxSampleVoices = 2 };
        using MsxAudioEngine music = new(library);
        // 4800 frames is a tenth of a second at 48000 Hz.
        float[] mixed = new float[4800 * 2];
        float[] alone = new float[4800 * 2];

        // The order of these calls matters: "a" starts first, so it is the oldest. With two voices
        // allowed, starting "c" drops it.
        engine.PlaySong("music");
        engine.PlaySample("a", pan: -1f);
        engine.PlaySample("b", pan: 1f);
        engine.PlaySample("c", pan: 1f);
        engine.Render(mixed, 4800);
        // A second engine renders the music alone, as the reference for the comparison.
        music.PlaySong("music");
        music.Render(alone, 4800);

        // "a" on the left was the oldest and gave way, so the left side is the music alone; the
        // effects sound on the right.
        float[] Side(float[] buffer, int side) => buffer.Where((_, i) => i % 2 == side).ToArray();
        Assert.Contains(alone, sample => Math.Abs(sample) > 0.01f);
        // "b" and "c" are panned fully right, so a left side equal to the music alone shows that
        // "a" was dropped.
        Assert.Equal(Side(alone, 0), Side(mixed, 0));
        Assert.NotEqual(Side(alone, 1), Side(mixed, 1));
    }
}
