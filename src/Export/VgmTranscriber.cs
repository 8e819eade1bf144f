using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Export;

/// <summary>
/// One sounding note, ready to write out as MIDI.
/// </summary>
public readonly record struct TranscribedNote(
    int Channel,
    int Midi,
    double Start,
    double End,
    int Velocity,
    bool Drum,
    IReadOnlyList<(double Time, double Semitones)>? Bend = null,
    IReadOnlyList<(double Time, int Volume)>? Volume = null);

/// <summary>
/// Options for the transcriber.
/// </summary>
public sealed class MidiOptions
{
    /// <summary>
    /// Whether note timings are quantised.
    /// </summary>
    public bool Quantize { get; init; } = true;

    /// <summary>
    /// Arpeggio channels are written as chords rather than as the individual notes of
    /// the sweep.
    /// </summary>
    public bool ArpeggiosAsChords { get; init; } = true;
}

/// <summary>
/// Turns a captured VGM into note events.
///
/// The capture follows what each voice is audibly doing rather than each register
/// write, so a pitch that merely wobbles stays one note with a bend.
/// </summary>
public static class VgmTranscriber
{
    // Notes shorter than this are dropped as click artefacts.
    private const double MinNoteSeconds = 0.040;

    // A re-strike of the same pitch this soon after the voice has gone quiet is one
    // continuous note, not two.
    private const double MergeGapSeconds = 0.040;

    public static List<TranscribedNote> Transcribe(VgmFile vgm)
        => Transcribe(vgm, new MidiOptions());

    public static List<TranscribedNote> Transcribe(VgmFile vgm, MidiOptions options)
    {
        ArgumentNullException.ThrowIfNull(vgm);
        ArgumentNullException.ThrowIfNull(options);

        List<TranscribedNote> raw = Raw(vgm);

        // The analyser already decided which channels are arpeggios, so reuse it
        // rather than re-deriving the periodicity check at note level.
        AutoMixPlan plan = AutoMixAnalyzer.Analyze(vgm);

        List<TranscribedNote> output = new();

        foreach (IGrouping<int, TranscribedNote> group in raw.GroupBy(n => n.Channel))
        {
            List<TranscribedNote> channel = group.OrderBy(n => n.Start).ToList();

            bool arpeggio = plan.Channels[group.Key].Role == ChannelRole.Arpeggio;

            // Merging comes first, so a re-struck pitch counts as one step of the rotation, not
            // two, when chords are formed.
            channel = Merge(channel);

            // With chords turned off, arpeggio channels skip the length filter below and keep
            // every step.
            if (arpeggio && options.ArpeggiosAsChords)
            {
                channel = ToChords(channel);
            }
            else if (!arpeggio)
            {
                // A note too short to persist is a capture artefact (a click at a
                // note change), not music.
                channel = channel
                    .Where(n => n.Drum || n.End - n.Start >= MinNoteSeconds)
                    .ToList();
            }

            output.AddRange(channel);
        }

        // Ties on start are ordered by pitch, so chord notes come out low to high.
        output.Sort((a, b) => a.Start == b.Start ? a.Midi.CompareTo(b.Midi) : a.Start.CompareTo(b.Start));
        return output;
    }

    // A note that went quiet and came straight back on the same pitch is still one
    // note. Bend and volume events of both parts carry across.
    private static List<TranscribedNote> Merge(List<TranscribedNote> notes)
    {
        List<TranscribedNote> output = new();

        foreach (TranscribedNote note in notes)
        {
            // Drums are never merged, either as the earlier note or the later one.
            if (output.Count > 0 && !note.Drum)
            {
                TranscribedNote last = output[^1];

                // The gap test includes exactly 0.040 s, and a note that starts before the last
                // one ends also merges.
                if (!last.Drum && last.Midi == note.Midi && note.Start - last.End <= MergeGapSeconds)
                {
                    // A second part with no bend of its own at its start is in tune, so the first
                    // part's bend is undone there.
                    IReadOnlyList<(double Time, double Semitones)>? bend = note.Bend;
                    if (last.Bend != null && (bend == null || bend[0].Time > note.Start))
                    {
                        bend = Join([(note.Start, 0d)], bend);
                    }

                    output[^1] = last with
                    {
                        End = note.End,
                        Velocity = Math.Max(last.Velocity, note.Velocity),
                        Bend = Join(last.Bend, bend),
                        Volume = Join(last.Volume, note.Volume)
                    };
                    continue;
                }
            }

            output.Add(note);
        }

        return output;
    }

    /// <summary>
    /// When only one side has events its list is returned as is, not copied.
    /// </summary>
    private static IReadOnlyList<T>? Join<T>(IReadOnlyList<T>? a, IReadOnlyList<T>? b)
        => a == null ? b : b == null ? a : a.Concat(b).ToList();

    // Several pitches played in quick rotation are an arpeggio, and as individual notes
    // they read as a scale run. Split into segments wherever that stops being true:
    //
    //  - a gap longer than ~five frames means the line restarted;
    //  - a pitch that comes round again fixes the pitch set, so any new pitch after
    //    that starts a new segment;
    //  - a set that has already reached five pitches takes no more.
    //
    // A segment that went round its set at least twice becomes one chord; otherwise
    // its notes are kept, less outright clicks.
    private static List<TranscribedNote> ToChords(List<TranscribedNote> notes)
    {
        const double GapSeconds = 0.08;   // ~5 frames at 60 Hz
        const double KeepSeconds = 0.012; // drop only outright clicks

        List<TranscribedNote> output = new();
        List<TranscribedNote> segment = new();
        List<int> pitches = new();
        bool locked = false;

        void Flush()
        {
            if (segment.Count == 0)
            {
                return;
            }

            // Needs at least twice as many notes as pitches, so 3 pitches need 6 notes. The chord
            // spans first start to last end at the mean velocity, truncated, and carries no bend
            // or volume events.
            if (pitches.Count >= 2 && segment.Count >= 2 * pitches.Count)
            {
                double start = segment[0].Start;
                double end = segment[^1].End;
                int velocity = (int)segment.Average(n => n.Velocity);
                int channel = segment[0].Channel;

                foreach (int pitch in pitches)
                {
                    output.Add(new TranscribedNote(channel, pitch, start, end, velocity, false));
                }
            }
            else
            {
                output.AddRange(segment.Where(n => n.End - n.Start >= KeepSeconds));
            }

            segment.Clear();
            pitches.Clear();
            locked = false;
        }

        foreach (TranscribedNote note in notes)
        {
            // The gap check comes first, so after a pause even a repeated pitch starts a fresh
            // set.
            if (segment.Count > 0 && note.Start - segment[^1].End > GapSeconds)
            {
                Flush();
            }

            if (pitches.Contains(note.Midi))
            {
                locked = true;                    // the pitch set is now known
            }
            else if (!locked && pitches.Count < 5)
            {
                pitches.Add(note.Midi);           // still building the arpeggio's notes
            }
            else
            {
                // The note that broke the set becomes the first of the next segment.
                Flush();                          // a pitch outside the set starts a new one
                pitches.Add(note.Midi);
            }

            segment.Add(note);
        }

        Flush();
        return output;
    }

    /// <summary>
    /// The capture itself.
    ///
    /// <para>
    /// A note is the voice <b>being heard</b>, not the key being held, and not the
    /// register being written.
    /// </para>
    /// </summary>
    internal static List<TranscribedNote> Raw(VgmFile vgm)
    {
        byte[] psg = new byte[16];
        psg[7] = 0x38;
        byte[] sccRegs = new byte[10];
        int[] sccVolume = new int[5];
        int sccEnable = 0;

        // With no clock in the file a fixed default is used, so frequencies can still be worked
        // out.
        double clock = vgm.AyClock > 0 ? vgm.AyClock : 1789772.5;

        List<TranscribedNote> notes = new();
        Open?[] open = new Open?[8];
        double now = 0;

        IReadOnlyList<VgmEvent> events = vgm.Events;

        int i = 0;
        while (i < events.Count)
        {
            long sample = events[i].Sample;
            // Event positions count at 44100 per second, so 22050 is 0.5 s.
            now = events[i].Sample / 44100.0;

            // Every write at one instant is applied before any channel is read. Otherwise a
            // register change split over several writes would show up as a brief wrong note.
            while (i < events.Count && events[i].Sample == sample)
            {
                VgmEvent e = events[i];

                if (e.Kind == VgmEventKind.Psg)
                {
                    // Writes to a register index of 16 or more are ignored.
                    if (e.P0 < psg.Length)
                    {
                        psg[e.P0] = e.P1;
                    }
                }
                else if (e.P0 == 0x01 && e.P1 < sccRegs.Length) sccRegs[e.P1] = e.P2;
                else if (e.P0 == 0x02 && e.P1 < sccVolume.Length) sccVolume[e.P1] = e.P2 & 0x0F;
                else if (e.P0 == 0x03) sccEnable = e.P2;

                i++;
            }

            for (int ch = 0; ch < 8; ch++)
            {
                AutoMixAnalyzer.State state = AutoMixAnalyzer.StateOf(ch, psg, sccRegs, sccVolume, sccEnable, clock);
                Follow(ch, state, psg[6] & 0x1F, now, open, notes);
            }
        }

        for (int ch = 0; ch < 8; ch++)
        {
            // Notes still sounding end at the time of the last event group.
            Close(ch, now, open, notes);
        }

        return notes;
    }

    private static void Follow(int channel, AutoMixAnalyzer.State state, int noisePeriod,
                               double now, Open?[] open, List<TranscribedNote> notes)
    {
        Open? current = open[channel];

        if (!state.Audible)
        {
            Close(channel, now, open, notes);
            return;
        }

        // Tone wins over noise when both are on, so such a channel is a pitched note. A tone at
        // frequency 0 with no noise changes nothing and leaves any open note open.
        if (state.Tone && state.Frequency > 0)
        {
            // Fractional, so a glide can be followed as a bend of the same note.
            double exact = 69d + 12d * Math.Log2(state.Frequency / 440.0);
            int pitch = Math.Clamp((int)Math.Round(exact), 0, 127);

            if (current != null && !current.Drum)
            {
                double offset = exact - current.Midi;

                // Within 1.5 semitones of the note's rounded pitch the change is a bend. Further
                // away, the note closes and a new one opens.
                if (Math.Abs(offset) < 1.5)
                {
                    // The same note. Record how it moved, so the synth can glide it
                    // rather than step it.
                    if (Math.Abs(offset - current.LastBend) >= 0.12)
                    {
                        current.Bend.Add((now, offset));
                        current.LastBend = offset;
                    }

                    if (state.Volume != current.LastVolume)
                    {
                        current.Volume.Add((now, state.Volume));
                        current.LastVolume = state.Volume;
                    }

                    current.MaxVolume = Math.Max(current.MaxVolume, state.Volume);
                    return;
                }
            }

            Close(channel, now, open, notes);
            Open note = new() { Midi = pitch, Start = now, MaxVolume = state.Volume, LastVolume = state.Volume };
            // Rounding can leave up to half a semitone. A remainder of 0.12 or more is kept as a
            // starting bend, so a detuned note starts at its real pitch.
            double initial = exact - pitch;
            if (Math.Abs(initial) >= 0.12)
            {
                note.Bend.Add((now, initial));
                note.LastBend = initial;
            }
            note.Volume.Add((now, state.Volume));
            open[channel] = note;
        }
        else if (state.Noise)
        {
            // Short noise periods read as hi-hat, middle ones as snare, long ones as kick.
            int midi = noisePeriod <= 7 ? 42 : noisePeriod <= 15 ? 38 : 36;

            // A drum continues only while the noise stays in the same band. A change of band is a
            // new strike.
            if (current != null && current.Drum && current.DrumNote == midi)
            {
                current.MaxVolume = Math.Max(current.MaxVolume, state.Volume);
                return;
            }

            Close(channel, now, open, notes);
            open[channel] = new Open { Midi = midi, Start = now, MaxVolume = state.Volume, Drum = true, DrumNote = midi };
        }
    }

    private static void Close(int channel, double now, Open?[] open, List<TranscribedNote> notes)
    {
        Open? note = open[channel];
        if (note == null)
        {
            return;
        }

        // The slot is cleared before the note is built, so the bend and volume lists handed over
        // are no longer written to.
        open[channel] = null;

        double duration = now - note.Start;
        // Anything lasting 4 ms or less is dropped outright.
        if (duration <= 0.004)
        {
            return;
        }

        // A drum is a strike, so it is cut short rather than held for as long as
        // the noise keeps sounding.
        double end = note.Drum ? note.Start + Math.Min(duration, 0.12) : now;

        // The loudest level reached sets the velocity: 15 gives 28 + 90 = 118, and 0 gives 28.
        int velocity = Math.Clamp(28 + note.MaxVolume * 6, 1, 127);

        notes.Add(new TranscribedNote(channel, note.Midi, note.Start, end, velocity, note.Drum,
                                      note.Bend.Count > 0 ? note.Bend : null,
                                      note.Drum ? null : note.Volume));
    }

    private sealed class Open
    {
        public int Midi;
        public double Start;
        public int MaxVolume;
        public int LastVolume;
        public double LastBend;
        public bool Drum;
        public int DrumNote;
        public readonly List<(double Time, double Semitones)> Bend = new();
        public readonly List<(double Time, int Volume)> Volume = new();
    }
}
