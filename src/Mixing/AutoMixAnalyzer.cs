/*
 * Derives an automatic mix plan from a VGM log by replaying its register writes: channels 0–2 are
 * the PSG voices and 3–7 the five SCC voices. Analyze walks the events in sample order. Between
 * instants it adds each channel's audible, noise and volume-weighted time, and after each
 * instant's writes it detects note onsets. Assign turns these per-channel statistics into roles
 * and fixed mix settings per role. A tempo estimate is attached last, so the plan can sync its
 * echo times.
 */
using Garmetix.MsxAudio.Export;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Mixing;

/// <summary>Per-channel mixing parameters (independent of source).</summary>
public sealed class ChannelMix
{
    public int Channel { get; init; }
    public ChannelRole Role { get; set; }
    public double AudibleSeconds { get; init; }
    public double MedianMidi { get; init; }
    public float GainDb { get; set; }
    public float Pan { get; set; }
    public float HighPassHz { get; set; }
    public float LowShelfDb { get; set; }
    public float HighShelfDb { get; set; }
    public float Drive { get; set; }
    public float ReverbSend { get; set; }
    public float DelaySend { get; set; }

    /// <summary>
    /// Channels 0–2 become PSG1–PSG3 and 3–7 become SCC1–SCC5.
    /// </summary>
    public string Name => Channel < 3 ? $"PSG{Channel + 1}" : $"SCC{Channel - 2}";
}

/// <summary>Automatic mix plan: per-channel params + song tempo (-> echo sync).</summary>
public sealed class AutoMixPlan
{
    public ChannelMix[] Channels { get; init; } = [];
    public double Bpm { get; init; }
    public bool TempoConfident { get; init; }

    /// <summary>Echo synced to the tempo, quantized for clarity.</summary>
    public double EchoLeftSeconds => TempoConfident ? FitEcho(45 / Bpm) : 0.19;

    /// <summary>
    /// 60/Bpm is one beat and 45/Bpm three quarters of one. At 120 BPM that gives 0.5 s right and
    /// 0.375 s left; at 80 BPM the right beat of 0.75 s is halved to 0.375 s.
    /// </summary>
    public double EchoRightSeconds => TempoConfident ? FitEcho(60 / Bpm) : 0.255;

    private static double FitEcho(double seconds)
    {
        // Above ~600 ms it drags; halve until it fits.
        while (seconds > 0.6) seconds /= 2;
        // The floor of 0.12 s applies after halving, so very fast tempos never give a shorter
        // echo.
        return Math.Max(0.12, seconds);
    }

    public string Summary
    {
        get
        {
            // Roles are listed in a fixed order. Silent channels and roles with no channel are
            // left out, so an all-silent plan yields the fallback text.
            var parts = new List<string>();
            foreach (var role in new[] { ChannelRole.Lead, ChannelRole.Bass, ChannelRole.Arpeggio, ChannelRole.Harmony, ChannelRole.Percussion })
            {
                var names = Channels.Where(c => c.Role == role).Select(c => c.Name).ToArray();
                if (names.Length > 0) parts.Add($"{RoleTag(role)} {string.Join(",", names)}");
            }
            return parts.Count > 0 ? string.Join("  ", parts) : "NOTHING TO MIX";
        }
    }

    /// <summary>
    /// Harmony is tagged PAD; any role without a case, such as Silent, gets an empty tag.
    /// </summary>
    public static string RoleTag(ChannelRole role) => role switch
    {
        ChannelRole.Lead => "LEAD",
        ChannelRole.Bass => "BASS",
        ChannelRole.Arpeggio => "ARP",
        ChannelRole.Harmony => "PAD",
        ChannelRole.Percussion => "DRUM",
        _ => string.Empty,
    };

    /// <summary>Default plan before analyzing (identity, all harmony).</summary>
    public static AutoMixPlan Neutral() => new()
    {
        Channels = Enumerable.Range(0, 8).Select(c => new ChannelMix
        {
            Channel = c,
            Role = ChannelRole.Harmony,
        }).ToArray(),
    };
}

/// <summary>Analysis of a VGM that produces the <see cref="AutoMixPlan"/>.</summary>
public static class AutoMixAnalyzer
{
    private const double SccClock = 1_789_772.5;

    public static AutoMixPlan Analyze(VgmFile vgm)
    {
        ArgumentNullException.ThrowIfNull(vgm);

        // Local chip state mirrors the registers as events are applied. sccRegs holds two period
        // bytes per SCC channel (low byte, then the high nibble), and sccEnable is a bit mask with
        // one bit per SCC channel.
        var psg = new byte[16];
        psg[7] = 0b111000; // noise off, tone on at t=0
        var sccRegs = new byte[2 * 5];
        var sccVolume = new int[5];
        int sccEnable = 0;
        // With no PSG clock in the file, the SCC clock is used for PSG pitch as well.
        double psgClock = vgm.AyClock > 0 ? vgm.AyClock : SccClock;

        var tracks = Enumerable.Range(0, 8).Select(_ => new Track()).ToArray();

        // Integrates over a span during which the registers were constant. Each audible channel
        // gains dt of audible time and volume × dt of weighted volume. Noise time is split into
        // total and noise without tone.
        void Accumulate(double dt)
        {
            if (dt <= 0) return;
            for (int c = 0; c < 8; c++)
            {
                var st = StateOf(c, psg, sccRegs, sccVolume, sccEnable, psgClock);
                if (!st.Audible) continue;
                var t = tracks[c];
                t.Audible += dt;
                t.VolumeTime += st.Volume * dt;
                if (st.Noise) { t.Noise += dt; if (!st.Tone) t.NoiseOnly += dt; }
            }
        }

        double prevSec = 0;
        var events = vgm.Events;
        int index = 0;
        while (index < events.Count)
        {
            long sample = events[index].Sample;
            // Event positions are counted in 44.1 kHz samples.
            double sec = sample / 44100.0;
            Accumulate(sec - prevSec);
            prevSec = sec;

            // Every event sharing this sample is applied before notes are detected, so several
            // writes at one instant count as a single change.
            for (; index < events.Count && events[index].Sample == sample; index++)
            {
                var ev = events[index];
                if (ev.Kind == VgmEventKind.Psg)
                {
                    // For non-PSG events, P0 selects the target: 1 is an SCC period byte, 2 a
                    // 4-bit volume, 3 the enable mask. Indexes outside the arrays are ignored.
                    if (ev.P0 < psg.Length) psg[ev.P0] = ev.P1;
                }
                else if (ev.P0 == 1 && ev.P1 < sccRegs.Length) sccRegs[ev.P1] = ev.P2;
                else if (ev.P0 == 2 && ev.P1 < sccVolume.Length) sccVolume[ev.P1] = ev.P2 & 0x0F;
                else if (ev.P0 == 3) sccEnable = ev.P2;
            }

            // Detect note on SCC/PSG channels after the changes of this instant.
            for (int ch = 0; ch < 8; ch++)
                DetectNote(tracks[ch], StateOf(ch, psg, sccRegs, sccVolume, sccEnable, psgClock), sec);
        }
        // Counts the tail from the last event to the end of the song.
        Accumulate(Math.Max(0, vgm.TotalSeconds - prevSec));

        // Assign leaves the tempo unset, so its channels are copied into a new plan together with
        // the estimated tempo.
        var plan = Assign(tracks, vgm.TotalSeconds);
        var tempo = MidiExporter.EstimateTempo(VgmTranscriber.Raw(vgm));
        return new AutoMixPlan { Channels = plan.Channels, Bpm = tempo.Bpm, TempoConfident = tempo.Confident };
    }

    internal readonly record struct State(bool Audible, int Volume, double Frequency, bool Tone, bool Noise);

    internal static State StateOf(int channel, byte[] psg, byte[] sccRegs, int[] sccVolume, int sccEnable, double psgClock)
    {
        if (channel < 3)
        {
            // The PSG period is 12 bits, split over a register pair. Mixer register 7 is
            // active-low: a cleared bit enables tone (bits 0–2) or noise (bits 3–5).
            int period = psg[channel * 2] | ((psg[channel * 2 + 1] & 0x0F) << 8);
            int ampReg = psg[8 + channel];
            int volume = (ampReg & 0x10) != 0 ? 12 : (ampReg & 0x0F); // envelope -> fixed level ~
            bool tone = (psg[7] >> channel & 1) == 0;
            bool noise = (psg[7] >> (3 + channel) & 1) == 0;
            // With a 1789772.5 Hz clock, period 254 gives about 440 Hz. Period 0 gives frequency
            // 0, which DetectNote ignores.
            double freq = period > 0 ? psgClock / (16.0 * period) : 0;
            return new State(volume > 0 && (tone || noise), volume, freq, tone, noise);
        }
        int i = channel - 3;
        // For example, a value of 253 gives 1789772.5 / (16 × 254) ≈ 440 Hz. SCC channels are
        // always tone and never noise, so they can never become Percussion.
        int reg = sccRegs[i * 2] | ((sccRegs[i * 2 + 1] & 0x0F) << 8);
        bool on = (sccEnable >> i & 1) != 0;
        int vol = sccVolume[i];
        double f = SccClock / (16.0 * (reg + 1));
        return new State(vol > 0 && on, vol, f, true, false);
    }

    private static void DetectNote(Track track, State state, double now)
    {
        if (!state.Audible)
        {
            // Silence clears the last pitch, so the next sounding note counts as new even at the
            // same pitch.
            track.LastMidi = int.MinValue;
            return;
        }
        // Noise-only or pitchless states neither start a note nor reset the last pitch.
        if (!state.Tone || state.Frequency <= 0) return;
        // Standard MIDI numbering from A4 = 69: 220 Hz gives 69 − 12 = 57.
        int midi = (int)Math.Round(69 + 12 * Math.Log2(state.Frequency / 440.0));
        // A jump of one or two semitones is merged into the current note; three or more starts a
        // new one.
        if (track.LastMidi != int.MinValue && Math.Abs(midi - track.LastMidi) < 3)
            return; // same note (vibrato/portamento)
        track.Notes++;
        // An onset under 90 ms after the previous one counts as fast; LastNoteAt of −1 means no
        // earlier note.
        if (track.LastNoteAt >= 0 && now - track.LastNoteAt < 0.09) track.FastNotes++;
        track.LastNoteAt = now;
        track.LastMidi = midi;
        track.Midis.Add(midi);
    }

    private sealed class Track
    {
        /// <summary>
        /// Times are in seconds. VolumeTime is volume × seconds, so MeanVolume is the average
        /// volume while audible.
        /// </summary>
        public double Audible, NoiseOnly, Noise, VolumeTime;
        public int Notes, FastNotes;
        public double MeanVolume => Audible > 0 ? VolumeTime / Audible : 0;
        public double LastNoteAt = -1;
        public int LastMidi = int.MinValue;
        public readonly List<int> Midis = [];
    }

    private static double Median(List<int> values)
    {
        if (values.Count == 0) return 0;
        var sorted = values.OrderBy(v => v).ToList();
        // For an even count this takes the upper middle value: {40, 50, 60, 70} gives 60. A
        // channel with no detected notes gets 0 and sorts as the lowest.
        return sorted[sorted.Count / 2];
    }

    private static AutoMixPlan Assign(Track[] tracks, double totalSeconds)
    {
        var mix = new ChannelMix[8];
        var roles = new ChannelRole[8];

        // 1) Percussion (noise) and active / silent.
        for (int c = 0; c < 8; c++)
        {
            var t = tracks[c];
            if (t.Audible <= 0) { roles[c] = ChannelRole.Silent; continue; }
            // Mixed tone-and-noise time counts half. For 10 s audible, 3 s noise-only and 7 s
            // noise overall: 3 + 0.5 × 4 = 5 ≥ 5, so the channel is Percussion. SCC channels never
            // reach this test.
            if (c < 3 && t.NoiseOnly + 0.5 * (t.Noise - t.NoiseOnly) >= 0.5 * t.Audible)
            { roles[c] = ChannelRole.Percussion; continue; }
            // Needs at least 24 onsets, with 45% or more of them fast.
            if (t.Notes >= 24 && t.FastNotes >= 0.45 * t.Notes)
            { roles[c] = ChannelRole.Arpeggio; continue; }
            roles[c] = ChannelRole.Harmony;
        }

        // 2) Bass: the lowest (tone channel, low register).
        var tonal = Enumerable.Range(0, 8).Where(c => roles[c] == ChannelRole.Harmony).ToList();
        if (tonal.Count > 0)
        {
            int lowest = tonal.OrderBy(c => Median(tracks[c].Midis)).First();
            double lowMidi = Median(tracks[lowest].Midis);
            double second = tonal.Where(c => c != lowest).Select(c => Median(tracks[c].Midis)).DefaultIfEmpty(double.MaxValue).Min();
            // A lone candidate must sit at or below MIDI 45. Otherwise the lowest candidate must
            // be at or below 52 and at least 5 semitones under the next lowest.
            if (tonal.Count == 1 ? lowMidi <= 45 : lowMidi <= 52 && lowMidi <= second - 5)
            {
                roles[lowest] = ChannelRole.Bass;
                tonal.Remove(lowest);
            }
        }

        // 3) Lead: of what remains, the loudest x longest-audible.
        if (tonal.Count > 0)
        {
            // The score is mean volume × audible time, weighted 0.6 when the median is below MIDI
            // 55. On a tie the stable ordering keeps the lower channel index.
            int lead = tonal.OrderByDescending(c => tracks[c].MeanVolume * Math.Min(tracks[c].Audible, totalSeconds)
                                                    * (Median(tracks[c].Midis) >= 55 ? 1.0 : 0.6)).First();
            roles[lead] = ChannelRole.Lead;
        }

        // 4) Params per role; pan distributed by alternating sides.
        int panSign = 1;
        // panSign flips before each use, so the first Arpeggio, Percussion or Harmony channel pans
        // left and later ones alternate. Lead and Bass do not take part in the alternation.
        for (int c = 0; c < 8; c++)
        {
            var t = tracks[c];
            var m = new ChannelMix { Channel = c, Role = roles[c], AudibleSeconds = t.Audible, MedianMidi = Median(t.Midis) };
            switch (roles[c])
            {
                case ChannelRole.Lead:
                    m.GainDb = 1.5f; m.Pan = 0.10f; m.HighPassHz = 140; m.HighShelfDb = 2.5f; m.Drive = 0.15f; m.ReverbSend = 0.16f; m.DelaySend = 0.20f;
                    break;
                case ChannelRole.Bass:
                    m.GainDb = 1.0f; m.Pan = 0f; m.HighPassHz = 38; m.LowShelfDb = 3f; m.Drive = 0.35f;
                    break;
                case ChannelRole.Arpeggio:
                    m.GainDb = -3f; m.Pan = 0.62f * (panSign = -panSign); m.HighPassHz = 260; m.Drive = 0.05f; m.ReverbSend = 0.22f; m.DelaySend = 0.32f;
                    break;
                case ChannelRole.Percussion:
                    m.GainDb = -1.5f; m.Pan = 0.18f * (panSign = -panSign); m.HighPassHz = 200; m.HighShelfDb = 1f; m.Drive = 0.20f; m.ReverbSend = 0.10f;
                    break;
                case ChannelRole.Harmony:
                    m.GainDb = -2.5f; m.Pan = 0.45f * (panSign = -panSign); m.HighPassHz = 120; m.ReverbSend = 0.26f; m.DelaySend = 0.08f;
                    break;
                // Silent channels keep all settings at zero apart from a 20 Hz high-pass.
                default:
                    m.HighPassHz = 20;
                    break;
            }
            mix[c] = m;
        }
        return new AutoMixPlan { Channels = mix };
    }
}
