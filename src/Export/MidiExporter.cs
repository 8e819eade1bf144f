using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Export;

/// <summary>
/// Writes a song's VGM as a Standard MIDI File (format 1).
/// Track 0 carries the tempo map and the loop markers; one track follows
/// per channel that plays notes, then one track for the drums.
/// </summary>
public static class MidiExporter
{
    /// <summary>
    /// Written into the header as the time division; every tick value in the file counts in these
    /// units.
    /// </summary>
    private const int TicksPerQuarter = 480;

    /// <summary>One 16th note.</summary>
    private const int GridTicks = TicksPerQuarter / 4;

    public static byte[] Export(VgmFile vgm, string title)
        => Export(vgm, title, new MidiOptions());

    public static byte[] Export(VgmFile vgm, string title, MidiOptions options)
    {
        ArgumentNullException.ThrowIfNull(vgm);
        ArgumentNullException.ThrowIfNull(options);

        var notes = VgmTranscriber.Transcribe(vgm, options);
        var plan = AutoMixAnalyzer.Analyze(vgm);

        // Recover the sequenced tempo and the delay before beat one, then snap
        // every note onto its grid line. When the tempo could not be
        // recovered, every note keeps its captured time.
        var tempo = EstimateTempo(notes);
        // Both the option and a convincing grid fit are needed; otherwise notes keep their
        // captured times, though they are still shifted by the delay.
        bool quantize = options.Quantize && tempo.Confident;
        // At 120 BPM this is 480 * 2 = 960 ticks per second.
        double ticksPerSecond = TicksPerQuarter * tempo.Bpm / 60.0;

        var tracks = new List<byte[]> { TempoTrack(vgm, title, tempo, ticksPerSecond) };

        int channel = 0;
        // Pitched source channels take MIDI channels 0, 1, 2 and so on in ascending source order,
        // so the track order does not depend on note order.
        foreach (int source in notes.Where(n => !n.Drum).Select(n => n.Channel).Distinct().Order())
        {
            int program = ProgramFor(plan.Channels[source].Role, source);
            tracks.Add(NoteTrack(
                ChannelNames[source], channel, program,
                notes.Where(n => !n.Drum && n.Channel == source).ToList(),
                tempo, ticksPerSecond, quantize));
            channel++;
            if (channel == 9)
            {
                channel = 10; // GM reserves 9 for drums
            }
        }

        var drums = notes.Where(n => n.Drum).ToList();
        if (drums.Count > 0)
        {
            // Drums always use channel 9, and program -1 writes no program change.
            tracks.Add(NoteTrack("Drums", 9, -1, drums, tempo, ticksPerSecond, quantize));
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // The header chunk holds six data bytes: format, track count and division, all big-endian.
        writer.Write(System.Text.Encoding.ASCII.GetBytes("MThd"));
        WriteInt32(writer, 6);
        WriteInt16(writer, 1); // format 1
        WriteInt16(writer, (short)tracks.Count);
        WriteInt16(writer, TicksPerQuarter);

        foreach (byte[] track in tracks)
        {
            writer.Write(System.Text.Encoding.ASCII.GetBytes("MTrk"));
            WriteInt32(writer, track.Length);
            writer.Write(track);
        }

        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>The song's tempo, worked out from its note onsets.</summary>
    /// <param name="Bpm">Best-fitting quarter-note tempo.</param>
    /// <param name="DelaySeconds">
    /// Offset that moves the note onsets onto the grid.
    /// </param>
    /// <param name="Score">
    /// How well the grid explains the onsets, from 0 to 1.
    /// </param>
    internal readonly record struct Tempo(double Bpm, double DelaySeconds, double Score)
    {
        /// <summary>
        /// Quantizing asserts a tempo, so it is done only when the grid fit is
        /// convincing; otherwise the captured times are written unchanged.
        /// </summary>
        public bool Confident => Score >= 0.5;
    }

    internal static Tempo EstimateTempo(IReadOnlyList<TranscribedNote> notes)
    {
        var onsets = notes.Where(n => n.Midi > 0 && n.End - n.Start >= 0.05)
            .Select(n => n.Start).OrderBy(t => t).ToList();

        var cleaned = new List<double>();
        foreach (double onset in onsets)
        {
            // An onset within 15 ms of the last kept one merges into it, so a chord counts once.
            // Onsets at 0, 10 and 20 ms keep 0 and 20.
            if (cleaned.Count == 0 || onset - cleaned[^1] > 0.015)
            {
                cleaned.Add(onset);
            }
        }

        // With fewer than eight onsets the default 120 BPM comes back with score 0. That is never
        // confident, so nothing is quantized.
        if (cleaned.Count < 8)
        {
            return new Tempo(120, 0, 0);
        }

        double best = -1, bestBpm = 120, bestDelay = 0;
        // There are 481 candidates, from 70 to 190 BPM in quarter steps. Each is scored by how
        // tightly the onset phases on its 16th grid cluster.
        for (double bpm = 70; bpm <= 190; bpm += 0.25)
        {
            double grid = 60.0 / bpm / 4.0; // one 16th note

            // How well does this tempo explain the note onsets? A good tempo
            // puts every onset on the grid, so the phases cluster: their
            // resultant length is the score and their common angle the delay
            // to the grid. The faint preference for 120 only separates tempi
            // the music cannot tell apart.
            double cos = 0, sin = 0;
            foreach (double t in cleaned)
            {
                // One 16th-note period is a full turn. At 120 BPM the grid is 0.125 s, so an onset
                // at 0.3 s sits 0.4 of a turn in.
                double angle = 2 * Math.PI * t / grid;
                cos += Math.Cos(angle);
                sin += Math.Sin(angle);
            }

            // This is the length of the mean phase vector. It is 1 when all onsets share a phase
            // and near 0 when they spread evenly.
            double score = Math.Sqrt(cos * cos + sin * sin) / cleaned.Count;
            // The weight is 0.97 at 70 and 170 BPM and 0.958 at 190, and Confident tests this
            // weighted score.
            score *= 1 - 0.0006 * Math.Abs(bpm - 120); // prefer 120 among ties
            // The strict comparison keeps the lowest tempo when weighted scores are exactly equal.
            if (score > best)
            {
                best = score;
                bestBpm = bpm;
                // This turns the mean phase into a time offset in (-grid/2, grid/2].
                bestDelay = Math.Atan2(sin, cos) / (2 * Math.PI) * grid;
            }
        }

        double bestGrid = 60.0 / bestBpm / 4.0;
        // C# % keeps the dividend's sign, so this wraps into [0, grid). For example, -0.03 with a
        // 0.125 s grid gives 0.095.
        double first = ((bestDelay % bestGrid) + bestGrid) % bestGrid;
        // The delay lies in [0, grid), so onsets only move later and never to negative ticks. With
        // first at 0.095 and a 0.125 grid, the delay is 0.03.
        double delay = (bestGrid - first) % bestGrid; // move onsets onto the grid
        return new Tempo(Math.Round(bestBpm, 2), delay, best);
    }

    /// <summary>
    /// These are zero-based program-change values. Sources 0 to 2 are the PSG channels.
    /// </summary>
    private static int ProgramFor(ChannelRole role, int source) => role switch
    {
        ChannelRole.Bass => 38,      // synth bass 1
        ChannelRole.Harmony => 90,   // pad 3 (polysynth)
        ChannelRole.Arpeggio => 81,  // lead 2 (sawtooth)
        _ => source < 3 ? 80 : 81,   // lead 1 (square) and lead 2 (sawtooth)
    };

    private static byte[] TempoTrack(
        VgmFile vgm, string title, Tempo tempo, double ticksPerSecond)
    {
        using var stream = new MemoryStream();
        WriteVlq(stream, 0);
        WriteMeta(stream, 0x03, System.Text.Encoding.UTF8.GetBytes(title));

        // 120 BPM gives 500000. Across 70 to 190 BPM the value stays between 315789 and 857143,
        // inside the three data bytes.
        int microsPerQuarter = (int)Math.Round(60_000_000.0 / tempo.Bpm);
        WriteVlq(stream, 0);
        stream.Write(new byte[] { 0xFF, 0x51, 0x03,
            (byte)(microsPerQuarter >> 16), (byte)(microsPerQuarter >> 8), (byte)microsPerQuarter });

        WriteVlq(stream, 0);
        stream.Write(new byte[] { 0xFF, 0x58, 0x04, 4, 2, 24, 8 }); // 4/4, 24 clocks, 8 per quarter

        if (vgm.HasLoop)
        {
            // Loop points shift by the same delay as the notes but are never snapped.
            int start = Ticks(vgm.LoopStartSeconds + tempo.DelaySeconds, ticksPerSecond);
            int end = Ticks(vgm.LoopStartSeconds + vgm.LoopSeconds + tempo.DelaySeconds, ticksPerSecond);
            // The previous event sits at tick 0, so this delta is the absolute start tick.
            WriteVlq(stream, start);
            WriteMeta(stream, 0x06, System.Text.Encoding.ASCII.GetBytes("loopStart"));
            // Clamped so that a loop end before its start cannot give a negative delta.
            WriteVlq(stream, Math.Max(0, end - start));
            WriteMeta(stream, 0x06, System.Text.Encoding.ASCII.GetBytes("loopEnd"));
        }

        WriteVlq(stream, 0);
        // The end-of-track meta event closes every track chunk.
        stream.Write(new byte[] { 0xFF, 0x2F, 0x00 });
        return stream.ToArray();
    }

    private static int Ticks(double seconds, double ticksPerSecond)
        => (int)Math.Round(seconds * ticksPerSecond);

    /// <summary>Snap a tick to the nearest 16th note.</summary>
    private static int Snap(int ticks)
        => (int)Math.Round(ticks / (double)GridTicks) * GridTicks;

    // ----- Note tracks -----------------------------------------------------

    private static byte[] NoteTrack(
        string name, int channel, int program, List<TranscribedNote> notes,
        Tempo tempo, double ticksPerSecond, bool quantize)
    {
        var placed = new List<(TranscribedNote Note, int Start, int Stop)>();
        foreach (var n in notes)
        {
            int start = Ticks(n.Start + tempo.DelaySeconds, ticksPerSecond);
            int stop = Ticks(n.End + tempo.DelaySeconds, ticksPerSecond);

            // Drum hits snap and stay short; other notes snap only when they
            // last at least half a grid step.
            if (quantize && n.Drum)
            {
                // Snap rounds halves to the even grid line, so both 180 and 300 ticks go to 240.
                start = Snap(start);
                // Drum hits last 30 ticks.
                stop = start + GridTicks / 4; // off again before the next grid hit
            }
            else if (quantize && stop - start >= GridTicks / 2)
            {
                // Notes shorter than 60 ticks keep their captured times. A snapped stop stays at
                // least 60 ticks after the start.
                start = Snap(start);
                stop = Math.Max(start + GridTicks / 2, Snap(stop));
            }

            // Every note lasts at least one tick. A note-off sorts before a note-on at the same
            // tick, so a zero-length note would sound after its own off.
            placed.Add((n, start, Math.Max(start + 1, stop)));
        }

        // A note still sounding when the same pitch strikes again must stop
        // there first, or the old note is never closed.
        placed.Sort((a, b) => a.Start == b.Start ? a.Note.Midi.CompareTo(b.Note.Midi) : a.Start.CompareTo(b.Start));
        // Each note is checked only against the next later note of the same pitch. If that note
        // starts before this one stops, this one is cut there, so 0..480 with a repeat at 240
        // becomes 0..240.
        for (int i = 0; i < placed.Count; i++)
        {
            for (int j = i + 1; j < placed.Count; j++)
            {
                if (placed[j].Note.Midi != placed[i].Note.Midi)
                {
                    continue;
                }

                if (placed[i].Stop <= placed[j].Start)
                {
                    break;
                }

                // Even an identical start leaves one tick, so Stop > Start holds for every placed
                // note.
                placed[i] = (placed[i].Note, placed[i].Start, Math.Max(placed[i].Start + 1, placed[j].Start));
                break;
            }
        }

        // Where the song's volume envelope was captured it drives the note's
        // expression; elsewhere the level follows from the note's velocity.
        var events = new List<(int Tick, int Order, byte[] Bytes)>();
        bool isDrumTrack = channel == 9;
        // This carries across notes, so a bend already in effect is not sent again.
        int lastBend = 8192; // last bend sent on this track

        foreach (var (note, start, stop) in placed)
        {
            if (isDrumTrack)
            {
                // Drum notes get no expression or bend; their velocity passes straight through.
                events.Add((start, 2, new byte[] { (byte)(0x90 | channel), (byte)note.Midi, (byte)note.Velocity }));
                events.Add((stop, 0, new byte[] { (byte)(0x80 | channel), (byte)note.Midi, 0 }));
                continue;
            }

            // Expression sets the note's starting level and every volume
            // change the song made after it; velocity only fires the note.
            int startVolume = note.Volume is { Count: > 0 } volume
                ? volume[0].Volume
                : Math.Clamp((note.Velocity - 28) / 6, 1, 15);

            // Order 1 puts controllers after any note-off (0) and before the note-on (2) at the
            // same tick.
            events.Add((start, 1, Controller(channel, 11, Expression(startVolume))));

            // A bend that starts with the note is sent before its note-on.
            var bend = note.Bend;
            // Only a bend point within 1 ms of the note start counts as initial; otherwise the
            // bend returns to centre.
            int initialBend = bend is { Count: > 0 } && bend[0].Time <= note.Start + 0.001
                ? BendValue(bend[0].Semitones) : 8192;
            if (initialBend != lastBend)
            {
                events.Add((start, 1, PitchBend(channel, initialBend)));
                lastBend = initialBend;
            }

            // Strike last, so the start tick reads expression, then bend,
            // then note-on — and a note never sounds before its envelope.
            events.Add((start, 2, new byte[] { (byte)(0x90 | channel), (byte)note.Midi, 100 }));

            // Later bend and volume changes land inside the note, at least
            // 8 ticks apart.
            if (note.Bend is { Count: > 0 } bends)
            {
                // Counting starts from the note's tick, so the first later change lands 8 or more
                // ticks in. A change closer than 8 ticks to the last one sent is dropped, not
                // delayed.
                int sent = start;
                foreach (var (t, semitones) in bends)
                {
                    // Because Stop > Start, stop - 1 >= start holds, which Math.Clamp needs or it
                    // throws.
                    int at = Math.Clamp(start + Ticks(t - note.Start, ticksPerSecond), start, stop - 1);
                    int value = BendValue(semitones);
                    if (value != lastBend && at - sent >= 8)
                    {
                        events.Add((at, 1, PitchBend(channel, value)));
                        lastBend = value;
                        sent = at;
                    }
                }
            }

            if (note.Volume is { Count: > 1 } volumes)
            {
                // The first volume point already went out as the starting expression, hence
                // Skip(1).
                int sent = start, lastLevel = Expression(startVolume);
                foreach (var (t, v) in volumes.Skip(1))
                {
                    int at = Math.Clamp(start + Ticks(t - note.Start, ticksPerSecond), start, stop - 1);
                    int level = Expression(v);
                    if (level != lastLevel && at - sent >= 8)
                    {
                        events.Add((at, 1, Controller(channel, 11, level)));
                        lastLevel = level;
                        sent = at;
                    }
                }
            }

            events.Add((stop, 0, new byte[] { (byte)(0x80 | channel), (byte)note.Midi, 0 }));
        }

        // Events on the same tick sort by Order: note-off, then controllers and bends, then
        // note-on.
        events.Sort((a, b) => a.Tick != b.Tick ? a.Tick.CompareTo(b.Tick) : a.Order.CompareTo(b.Order));

        using var stream = new MemoryStream();
        WriteVlq(stream, 0);
        WriteMeta(stream, 0x03, System.Text.Encoding.UTF8.GetBytes(name));

        // The drum channel gets no volume or bend-range setup.
        if (!isDrumTrack)
        {
            // RPN 0,0 = pitch-bend range in semitones.
            foreach (byte[] cc in new[]
            {
                Controller(channel, 7, 100), // volume
                Controller(channel, 101, 0), Controller(channel, 100, 0), // RPN 0,0
                Controller(channel, 6, 2), Controller(channel, 38, 0), // 2 semitones
                Controller(channel, 101, 127), Controller(channel, 100, 127), // null RPN
            })
            {
                // Every setup event has delta 0, so all of them sit at tick 0, ahead of the note
                // events.
                WriteVlq(stream, 0);
                stream.Write(cc);
            }
        }

        // A negative program means no program change is written.
        if (program >= 0)
        {
            WriteVlq(stream, 0);
            stream.Write(new byte[] { (byte)(0xC0 | channel), (byte)program });
        }

        int lastTick = 0;
        foreach (var (tick, _, bytes) in events)
        {
            // Events are sorted by tick, so deltas are never negative.
            WriteVlq(stream, tick - lastTick);
            stream.Write(bytes);
            lastTick = tick;
        }

        WriteVlq(stream, 0);
        stream.Write(new byte[] { 0xFF, 0x2F, 0x00 });
        return stream.ToArray();
    }

    /// <summary>MIDI CC 11 (expression) value for a volume of 0..15.</summary>
    private static int Expression(int volume)
        => volume <= 0 ? 0 : Math.Clamp((int)Math.Round(127 * Math.Pow(volume / 15.0, 0.75)), 1, 127);

    /// <summary>
    /// Pitch-bend value for a bend in semitones.
    /// Range 2 was set with the RPN above; 8192 is centre (no bend).
    /// </summary>
    private static int BendValue(double semitones)
        => Math.Clamp((int)Math.Round(8192 + semitones / 2 * 8191), 0, 0x3FFF);

    private static byte[] Controller(int channel, int controller, int value)
        => new byte[] { (byte)(0xB0 | channel), (byte)controller, (byte)value };

    /// <summary>
    /// The 14-bit value is split into two 7-bit bytes, low byte first, so 8192 becomes 0x00, 0x40.
    /// </summary>
    private static byte[] PitchBend(int channel, int value)
        => new byte[] { (byte)(0xE0 | channel), (byte)(value & 0x7F), (byte)((value >> 7) & 0x7F) };

    /// <summary>
    /// This is indexed by source channel: 0 to 2 are PSG and 3 to 7 are SCC, so sources must lie in
    /// 0..7.
    /// </summary>
    private static readonly string[] ChannelNames =
    [
        "PSG 1", "PSG 2", "PSG 3", "SCC 1", "SCC 2", "SCC 3", "SCC 4", "SCC 5",
    ];

    // ----- Plumbing --------------------------------------------------------

    private static void WriteMeta(Stream stream, byte type, byte[] data)
    {
        stream.WriteByte(0xFF);
        stream.WriteByte(type);
        WriteVlq(stream, data.Length);
        stream.Write(data);
    }

    /// <summary>
    /// A MIDI variable-length quantity stores 7 bits per byte, most significant group first, with
    /// the high bit set on all but the last. 480 becomes 0x83 0x60, and five bytes cover any int.
    /// </summary>
    private static void WriteVlq(Stream stream, int value)
    {
        value = Math.Max(0, value);
        Span<byte> bytes = stackalloc byte[5];
        int count = 0;

        // The lowest group carries no continuation bit because it is written last.
        bytes[count++] = (byte)(value & 0x7F);
        while ((value >>= 7) > 0)
        {
            bytes[count++] = (byte)((value & 0x7F) | 0x80);
        }

        for (int i = count - 1; i >= 0; i--)
        {
            stream.WriteByte(bytes[i]);
        }
    }

    /// <summary>
    /// SMF fields are big-endian, whereas BinaryWriter.Write(int) would write little-endian.
    /// </summary>
    private static void WriteInt32(BinaryWriter writer, int value)
    {
        writer.Write((byte)(value >> 24));
        writer.Write((byte)(value >> 16));
        writer.Write((byte)(value >> 8));
        writer.Write((byte)value);
    }

    private static void WriteInt16(BinaryWriter writer, short value)
    {
        writer.Write((byte)(value >> 8));
        writer.Write((byte)value);
    }
}
