using System.Buffers.Binary;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// Pulls the sounds out of a game's cartridge. It boots the ROM in the emulator,
/// calls the sound routine for every id in turn and captures the PSG and SCC
/// register writes, so each id that makes a sound yields a song.
/// When the options name no routine, <see cref="Run"/> finds one itself: it probes
/// the likely sound routines with a few ids under each argument register and keeps
/// the one that plays the most different sounds.
/// </summary>
public static class RomSoundScan
{
    /// <summary>The ids examined when probing for the id argument: eight different ones make it quickly.</summary>
    private static readonly int[] ProbeIds = { 1, 2, 3, 4, 5, 8, 11, 17 };

    /// <summary>Frames each probe runs: the initialisation runs first and may be slow.</summary>
    private const int ProbeFrames = 45;

    /// <summary>How many frequently called routines are added beyond the tested candidates.</summary>
    private const int ExtraCallers = 24;

    /// <summary>
    /// Throws FileNotFoundException when the ROM path does not exist. A routine address of 0 starts
    /// the search; when it finds nothing, the result holds only the mapper and a diagnosis.
    /// </summary>
    public static RomScanResult Run(RomScanOptions options, Action<string>? log = null,
        Action<int, int>? progress = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!File.Exists(options.RomPath))
        {
            throw new FileNotFoundException("ROM not found", options.RomPath);
        }

        byte[] rom = File.ReadAllBytes(RomFile.Resolve(options.RomPath));
        RomMapper mapper = options.Mapper == RomMapper.Auto ? RomInfo.Analyze(rom).Mapper : options.Mapper;

        ushort routine = (ushort)options.SoundCallAddress;
        int bank = options.SoundCallBank;
        SoundIdMode mode = options.IdMode.GetValueOrDefault();
        List<(ushort Address, int Score)> candidates = new();
        List<string> warnings = new();
        bool searched = routine == 0;

        if (routine == 0)
        {
            // Nothing was given: find the driver and its id argument by probing.
            (ushort Address, int Bank, SoundIdMode Mode, int Score, List<(ushort Address, int Score)> Candidates)? discovered =
                Discover(rom, mapper, options, log, (done, all) => progress?.Invoke(done * 35 / Math.Max(1, all), 100), token);
            if (discovered == null)
            {
                log?.Invoke("no routine produced sound; the driver may need a profile");
                return new RomScanResult { Mapper = mapper, Diagnosis = Diagnose(rom, mapper, options) };
            }

            (routine, bank, mode, _, candidates) = discovered.Value;
            log?.Invoke($"using {routine:X4}{(bank >= 0 ? $" (bank {bank})" : "")}, id in {mode} " +
                        $"({discovered.Value.Score / 1000} distinct sounds on the probe)");
            // The score is a thousand per distinct sound, so below 3000 means the winner played
            // only two sounds that differed from the idle game and from each other.
            if (discovered.Value.Score < 3000)
            {
                log?.Invoke("warning: the sound routine could not be told apart from the game's own music: " +
                            "the list below may contain copies of it; use a profile");
                warnings.Add("the sound routine could not be told apart from the game's own music: the list below " +
                             "may contain copies of it; use a profile");
            }
        }

        // This machine serves only the report: its cartridge mapper and SCC flag go into the
        // result, and its diagnosis follows the warnings.
        MiniMsx probe = NewMachine(rom, mapper, options);   // for the report
        probe.Boot(4000000);
        (RomMapper cartridgeMapper, bool scc) = probe.CartridgeInfo;
        log?.Invoke($"mapper={RomMapperNames.Name(cartridgeMapper)}{(scc ? " +SCC" : "")}, sound call={routine:X4}, {probe.FramesPerSecond} Hz");

        // At least one id is counted, so a LastId below FirstId still scans FirstId alone.
        int total = Math.Max(1, options.LastId - options.FirstId + 1);
        bool block = options.BlockGameCalls && options.PlayerAddress == 0;   // a standalone player owns the calls
        List<IdResult> attempts = ScanIds(rom, mapper, options, routine, bank, mode, block, total, log, progress, searched, token);

        // If blocking the game's own calls silenced every id, try again without the block.
        if (block && attempts.All(r => r.Song == null))
        {
            log?.Invoke("nothing played with the game's own sound calls blocked: trying again without the block");
            attempts = ScanIds(rom, mapper, options, routine, bank, mode, false, total, log, progress, searched, token);
        }

        List<RomScanSong> songs = new();
        HashSet<string> seen = new();   // signatures of the songs kept so far
        int duplicates = 0;
        foreach (IdResult attempt in attempts)
        {
            RomScanSong? song = attempt.Song;
            if (song is null)
            {
                continue;
            }

            string signature = Signature(song.Vgm);
            // Attempts are in id order whatever order the threads finished in, so of several ids
            // with the same signature the lowest is kept.
            if (!seen.Add(signature))   // an extra id repeating a song the list already holds
            {
                duplicates++;
                log?.Invoke($"  id {song.Id,3}: duplicate, skipped");
                continue;
            }

            songs.Add(song);
            log?.Invoke($"  id {song.Id,3}: {(song.Music ? "music" : "sfx  ")}, {song.Vgm.TotalSeconds,5:0.0}s, {song.NoteWrites,5} pitch" +
                        (song.Loop ? $", loop {song.LoopStart:0.000}s + {song.LoopSeconds:0.000}s" : ""));
        }

        // The final 1 of 1 marks completion whichever scale was used before.
        progress?.Invoke(1, 1);
        return new RomScanResult
        {
            Routine = routine,
            Bank = bank,
            IdMode = mode,
            Candidates = candidates,
            Mapper = cartridgeMapper,
            Scc = scc,
            Songs = songs,
            Duplicates = duplicates,
            Tried = total,
            Diagnosis = warnings.Concat(probe.Diagnose()).ToList()
        };
    }

    /// <summary>One captured song, keeping its id so the run can say which each was.</summary>
    private readonly record struct IdResult(int Id, RomScanSong? Song);

    /// <summary>
    /// A routine that may play sound: its address, the bank it was found in
    /// (-1 when not banked) and how many call sites name it.
    /// </summary>
    internal readonly record struct Candidate(ushort Address, int Bank, int Sites);

    /// <summary>
    /// Plays the given ids through freshly booted machines, in parallel over the cores,
    /// and gives up once 48 ids have finished without a sound. The <paramref name="progress"/>
    /// callback gets the number of ids finished and <paramref name="total"/>, or a
    /// percentage past 35 when the routine was searched first.
    /// </summary>
    private static List<IdResult> ScanIds(byte[] rom, RomMapper mapper, RomScanOptions options, ushort routine,
        int bank, SoundIdMode mode, bool block, int total, Action<string>? log, Action<int, int>? progress,
        bool routineSearched, CancellationToken token)
    {
        IdResult[] results = new IdResult[total];
        int done = 0;
        int found = 0;
        bool gaveUp = false;
        // One core is left free, but at least one worker always runs.
        ParallelOptions parallelism = new()
        {
            CancellationToken = token,
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
        };
        try
        {
            Parallel.For(0, total, parallelism, index =>
            {
                int id = options.FirstId + index;
                // Once gaveUp is set, ids not yet started skip the emulation and come back silent;
                // ids already running still finish.
                RomScanSong? song = Volatile.Read(ref gaveUp)
                    ? null
                    : ScanOne(rom, mapper, options, routine, bank, mode, id, block, token);
                // Each slot is written only by its own index, which keeps results in id order
                // without locking.
                results[index] = new IdResult(id, song);
                int finished = Interlocked.Increment(ref done);
                if (song != null)
                {
                    Interlocked.Increment(ref found);
                }

                // Forty-eight finished ids with none sounding means this is not the sound routine;
                // gaveUp is checked so later ids do not log it again.
                if (finished >= 48 && Volatile.Read(ref found) == 0 && !Volatile.Read(ref gaveUp))
                {
                    Volatile.Write(ref gaveUp, true);
                    log?.Invoke($"  none of the first {finished} ids made a sound: this is not the sound routine, giving up");
                }

                // After a search the scan fills 35 to 100 percent, following the search's 0 to 35:
                // 50 of 100 ids done report 35 + 3250 / 100 = 67.
                progress?.Invoke(routineSearched ? 35 + finished * 65 / total : finished, routineSearched ? 100 : total);
                if (finished % 16 == 0 || finished == total)
                {
                    log?.Invoke($"  tested {finished}/{total} ids, {Volatile.Read(ref found)} with sound so far");
                }
            });
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException oce)
        {
            // A cancellation thrown inside a loop body arrives wrapped in an AggregateException;
            // it is unwrapped so callers see an OperationCanceledException either way.
            throw oce;
        }

        return results.ToList();
    }

    /// <summary>Captures one id from a freshly booted machine: null when no audible sound came.</summary>
    private static RomScanSong? ScanOne(byte[] rom, RomMapper mapper, RomScanOptions options, ushort routine, int bank,
        SoundIdMode mode, int id, bool block, CancellationToken token)
    {
        MiniMsx machine = NewMachine(rom, mapper, options);
        machine.Boot(4000000);

        // Park the game's own calls before anything else: a game that keeps
        // playing its own sound through the driver would drown the id's sound.
        if (block)
        {
            machine.BlockGameCalls(routine);
        }

        double framesPerSecond = machine.FramesPerSecond;
        RunFrames(machine, options, 10);          // settle IRQs / engine startup
        if (options.StopId != 0)
        {
            Trigger(machine, routine, bank, options.StopId, mode);
            RunFrames(machine, options, 3);       // let the stop take hold
        }

        foreach (int address in options.ResetAddresses)
        {
            machine.Write((ushort)address, 0);    // engine state
        }

        // The capture is reset after the stop id and the reset writes, so only what follows the
        // trigger ends up in the song.
        machine.ResetCapture(false);
        // IdMask bits are ORed into every id, here and in the probes alike.
        Trigger(machine, routine, bank, id | options.IdMask, mode);

        // Frame counts are seconds times the frame rate, at least one: 60 seconds at 60 Hz give
        // 3600 frames, and the 0.4 s tail is 20 frames at 50 Hz.
        int capacity = Math.Max(1, (int)Math.Round(options.SecondsPerId * framesPerSecond));
        int failureFrames = Math.Max(1, (int)Math.Round(options.FailureSeconds * framesPerSecond));
        int endFrames = Math.Max(1, (int)Math.Round(options.EndSilenceSeconds * framesPerSecond));
        int tail = (int)Math.Round(0.4 * framesPerSecond);   // release played past the silence

        // The capture is stepped frame by frame so a silent stretch can end it.
        int eventCount = 0;
        int lastLoud = -1;
        bool closed = false;
        int frame = 0;
        for (; frame < capacity; frame++)
        {
            token.ThrowIfCancellationRequested();
            Step(machine, options);
            IReadOnlyList<VgmEvent> events = machine.CapturedEvents;
            for (; eventCount < events.Count; eventCount++)
            {
                // Any tone period write counts here, so lastLoud can advance while every volume is
                // zero.
                if (IsAudible(events[eventCount]))
                {
                    lastLoud = frame;
                }
            }

            // The silence test runs only at that exact frame; when failureFrames is not below
            // capacity it never fires and the check after the loop decides.
            if (frame == failureFrames && machine.PitchWriteCount < options.MinNoteWrites)
            {
                return null;                       // silence
            }

            // A capture closes only after something audible was heard; a sound that never starts
            // runs the whole capacity.
            if (lastLoud >= 0 && frame - lastLoud >= endFrames)
            {
                closed = true;
                break;
            }
        }

        int notes = machine.PitchWriteCount;
        if (notes < options.MinNoteWrites || lastLoud < 0)
        {
            return null;                          // silence
        }

        // A sound that fills the whole capture with too few notes is a stuck tone,
        // not a song; closed captures are kept.
        if (!closed)
        {
            // Without samples per frame the length falls back to SecondsPerId.
            double seconds = machine.SamplesPerFrame > 0 ? (double)capacity / framesPerSecond : options.SecondsPerId;
            // Captures under five seconds are never dropped here; ten seconds with 30 pitch writes
            // make 3 per second and go when MinNotesPerSecond is above that.
            if (seconds >= 5 && notes / seconds < options.MinNotesPerSecond)
            {
                return null;
            }
        }

        // A closed capture keeps the last loud frame plus the tail, but never more frames than
        // were run: last loud 100, tail 20, stopped at 160 give 121 frames.
        int capturedFrames = closed ? Math.Min(frame + 1, lastLoud + tail + 1) : capacity;
        VgmFile vgm = machine.BuildVgm($"id_{id:00}", capturedFrames * machine.SamplesPerFrame);
        // Period writes alone pass IsAudible, so a capture whose volumes never rose, or whose
        // mixer kept every channel off, is dropped here.
        if (!HasAudibleSound(vgm.Events))
        {
            return null;
        }

        (double LoopStart, double LoopSeconds)? loop = null;
        // A loop the VGM already carries counts only when it lasts two seconds or more; otherwise
        // open captures go to the detector.
        if (vgm.HasLoop && vgm.LoopSeconds >= 2.0)
        {
            loop = (vgm.LoopStartSeconds, vgm.LoopSeconds);
        }
        else if (!closed)
        {
            // A song still playing at the end of the capture: the generic
            // detector looks for its loop.
            (double start, double seconds)? detected = VgmLoopFinder.Find(vgm, Math.Max(3.0, options.SecondsPerId / 4.0));
            if (detected is { seconds: >= 2.0 } d)
            {
                vgm.SetLoop(d.start, d.seconds);
                loop = d;
            }
        }

        return new RomScanSong
        {
            Id = id,
            Vgm = vgm,
            Music = loop != null || (!closed && StillPlaying(vgm)) || vgm.TotalSeconds >= 5,
            NoteWrites = notes,
            Loop = loop != null,
            LoopStart = loop?.LoopStart ?? 0,
            LoopSeconds = loop?.LoopSeconds ?? 0
        };
    }

    /// <summary>
    /// True when the events make a sound: the PSG registers are tracked forward and
    /// a channel counts once its level is up and its tone or noise is enabled in the
    /// mixer; an SCC volume above zero counts too.
    /// </summary>
    internal static bool HasAudibleSound(IReadOnlyList<VgmEvent> events)
    {
        Span<byte> regs = stackalloc byte[16];
        // The mixer starts with tone enabled and noise disabled on all three channels, since a set
        // mixer bit turns its source off.
        regs[7] = 0x38;
        Span<byte> scc = stackalloc byte[5];
        foreach (VgmEvent e in events)
        {
            if (e.Kind == VgmEventKind.Psg)
            {
                // Only the sixteen PSG registers are tracked; writes to higher numbers are
                // ignored.
                if (e.P0 < regs.Length)
                {
                    regs[e.P0] = e.P1;
                    // The check runs after every write, so the first moment any channel is audible
                    // ends the scan.
                    for (int ch = 0; ch < 3; ch++)
                    {
                        byte level = regs[8 + ch];
                        // A level in the low four bits sounds at once; bit 4 hands the level to
                        // the envelope, which counts only when its period in registers 11 and 12
                        // is not zero.
                        bool audible = (level & 0x0F) > 0 || ((level & 0x10) != 0 && (regs[11] | regs[12]) != 0);
                        bool tone = (regs[7] & (1 << ch)) == 0;
                        bool noise = (regs[7] & (8 << ch)) == 0;
                        if (audible && (tone || noise))
                        {
                            return true;
                        }
                    }
                }
            }
            else if (e.P0 == 0x02 && e.P1 < 5)
            {
                // Only the low four bits of the volume count, one slot per channel 0 to 4.
                scc[e.P1] = (byte)(e.P2 & 0x0F);
                if (scc[e.P1] > 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsAudible(VgmEvent e)
    {
        if (e.Kind == VgmEventKind.Psg)
        {
            // Writes to the tone periods, registers 0 to 5, count even at zero volume; a volume
            // that only selects the envelope does not.
            return e.P0 <= 5 || (e.P0 is >= 8 and <= 10 && (e.P1 & 0x0F) > 0);
        }

        return e.P0 == 1 || (e.P0 == 0x02 && (e.P2 & 0x0F) > 0);
    }

    private static MiniMsx NewMachine(byte[] rom, RomMapper mapper, RomScanOptions options)
    {
        return new MiniMsx(rom, mapper)
        {
            CapturePsg = options.CapturePsg,
            CaptureScc = options.CaptureScc,
            RefreshRate = options.RefreshRate
        };
    }

    private static void Trigger(MiniMsx machine, ushort routine, int bank, int id, SoundIdMode mode)
    {
        // A bank of -1, or a machine without banks, calls the routine in the current mapping.
        if (bank < 0 || !machine.IsBanked)
        {
            machine.TriggerSound(routine, id, mode);
            return;
        }

        // The routine's bank is paged in for the call only; the game's own banks come back
        // afterwards.
        int[] saved = machine.SaveBanks();
        machine.SetBank(routine, bank);
        machine.TriggerSound(routine, id, mode);
        machine.RestoreBanks(saved);
    }

    /// <summary>
    /// True when the sound's tone writes, from the first to the last, span at
    /// least three quarters of the whole capture.
    /// </summary>
    private static bool StillPlaying(VgmFile vgm)
    {
        double first = -1, last = -1;
        foreach (VgmEvent e in vgm.Events)
        {
            // For SCC events, a frequency (P0 1) or key (P0 3) write is taken as a tone write.
            if (e.Kind == VgmEventKind.Psg ? e.P0 <= 5 : e.P0 is 1 or 3)
            {
                // Event positions are in samples at 44100 Hz, the VGM rate.
                double second = e.Sample / 44100d;
                first = first < 0 ? second : first;
                last = second;
            }
        }

        if (first < 0 || vgm.TotalSeconds <= 0)
        {
            return false;
        }

        // Tone writes from 1 s to 9 s of a 10 s capture span 0.8 and count as still playing.
        return (last - first) / vgm.TotalSeconds >= 0.75;
    }

    private static string Signature(VgmFile vgm) => Signature(vgm.Events);

    /// <summary>
    /// Kind and parameters of every event are hashed, plus the event count, but not their sample
    /// times, so the same writes at a different pace match. HashCode is seeded per process, so
    /// signatures compare only within one run.
    /// </summary>
    private static string Signature(IReadOnlyList<VgmEvent> events)
    {
        HashCode h = new();
        foreach (VgmEvent e in events)
        {
            h.Add(e.Kind);
            h.Add(e.P0);
            h.Add(e.P1);
            h.Add(e.P2);
        }

        return $"{h.ToHashCode():X8}:{events.Count}";
    }

    /// <summary>Advances one frame: by its own clock when the game runs the player, by a budget otherwise.</summary>
    private static void Step(MiniMsx machine, RomScanOptions options)
    {
        if (options.PlayerAddress != 0)
        {
            machine.CallAddress((ushort)options.PlayerAddress, 50_000);
            machine.Advance(-1);
            return;
        }

        machine.Frame(options.FrameBudget);
    }

    private static void RunFrames(MiniMsx machine, RomScanOptions options, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Step(machine, options);
        }
    }

    /// <summary>Boots the ROM, triggers ids and looks for the sound routine and its id argument.</summary>
    private static (ushort Address, int Bank, SoundIdMode Mode, int Score, List<(ushort Address, int Score)> Candidates)? Discover(
        byte[] rom, RomMapper mapper, RomScanOptions options, Action<string>? log, Action<int, int>? progress, CancellationToken token)
    {
        List<Candidate> candidates = FindCandidateList(rom, mapper, options.MaxCandidates);
        log?.Invoke($"{candidates.Count} routines may play sound: testing each one with a few ids " +
                    "(this is the slow part, about a minute)");

        // The idle machine: what the game does with no id at all.
        MiniMsx idle = NewMachine(rom, mapper, options);
        // The idle run uses the same boot and frame count as each probe, so its signature is
        // comparable with theirs.
        idle.Boot(2000000);
        idle.ResetCapture(false);
        for (int i = 0; i < ProbeFrames; i++)
        {
            Step(idle, options);
        }
        (string signature, int notes) baseline = (Signature(idle.CapturedEvents), idle.PitchWriteCount);

        // A given id mode is the only one tried; otherwise A, HL, DE and BC are tried in that
        // order.
        SoundIdMode[] modes = options.IdMode is { } given
            ? new[] { given }
            : new[] { SoundIdMode.A, SoundIdMode.HL, SoundIdMode.DE, SoundIdMode.BC };

        // (address, score) for every routine that answered at all.
        List<(ushort Address, int Score)> answered = new();
        (ushort Address, int Bank, SoundIdMode Mode)? best = null;
        SoundIdMode bestMode = SoundIdMode.A;
        int bestScore = 0;
        int probed = 0;
        int totalProbes = candidates.Count * modes.Length;
        foreach (SoundIdMode mode in modes)
        {
            int[] scores = new int[candidates.Count];
            ParallelOptions parallelism = new()
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
            };
            try
            {
                Parallel.For(0, candidates.Count, parallelism, index =>
                {
                    scores[index] = Probe(rom, mapper, options, candidates[index], mode, baseline, token);
                    // The count runs over every mode; when an early mode wins it stops short of
                    // totalProbes.
                    progress?.Invoke(Interlocked.Increment(ref probed), totalProbes);
                });
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException oce)
            {
                throw oce;
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                int score = scores[i];
                if (score == 0)
                {
                    continue;
                }

                Candidate c = candidates[i];
                log?.Invoke($"  routine {c.Address:X4}{(c.Bank >= 0 ? $" (bank {c.Bank})" : "")} " +
                            $"answers with id in {mode}: {score / 1000} distinct sounds ({c.Sites} callers)");
                answered.Add((c.Address, score));
                // Strictly greater keeps the first of equal scores, which is the most-called since
                // candidates come in that order.
                if (score > bestScore)
                {
                    (best, bestMode, bestScore) = ((c.Address, c.Bank, mode), mode, score);
                }
            }

            // The search stops after the first mode in which any routine scored; later registers
            // are tried only when none answered before.
            if (best != null)
            {
                break;
            }
        }

        // Highest score first; equal scores have no fixed order.
        answered.Sort((a, b) => b.Score.CompareTo(a.Score));
        if (best is not { } winner)
        {
            return null;
        }

        return (winner.Address, winner.Bank, bestMode, bestScore, answered);
    }

    /// <summary>A diagnosis for games whose probe found nothing: the boot, then 180 frames played.</summary>
    private static IReadOnlyList<string> Diagnose(byte[] rom, RomMapper mapper, RomScanOptions options)
    {
        MiniMsx machine = NewMachine(rom, mapper, options);
        machine.Boot(2000000);
        RunFrames(machine, options, 180);
        return machine.Diagnose();
    }

    /// <summary>
    /// Plays the probe ids one after another through one machine pointed at the
    /// candidate. A sound counts when it has enough pitch writes and differs from
    /// the idle machine and every earlier id; the score is a thousand per such
    /// sound plus their pitch writes, at most 999, and zero under two sounds.
    /// </summary>
    private static int Probe(byte[] rom, RomMapper mapper, RomScanOptions options, Candidate candidate,
        SoundIdMode mode, (string Signature, int Notes) baseline, CancellationToken token)
    {
        (string baselineSignature, _) = baseline;

        MiniMsx machine = NewMachine(rom, mapper, options);
        machine.Boot(2000000);
        // The idle signature is seeded into the set so an id that only repeats what the game plays
        // on its own never counts.
        HashSet<string> sounds = new() { baselineSignature };
        int distinct = 0;
        int notes = 0;
        // One machine runs all probe ids in turn without rebooting, so each id starts from the
        // state the previous one left; only the reset addresses are cleared between them.
        foreach (int id in ProbeIds)
        {
            token.ThrowIfCancellationRequested();
            foreach (int address in options.ResetAddresses)
            {
                machine.Write((ushort)address, 0);
            }

            machine.ResetCapture(false);
            Trigger(machine, candidate.Address, candidate.Bank, id | options.IdMask, mode);
            for (int i = 0; i < ProbeFrames; i++)
            {
                Step(machine, options);
            }

            int got = machine.PitchWriteCount;
            // At least one pitch write is demanded even when MinNoteWrites is zero.
            if (got >= Math.Max(1, options.MinNoteWrites) && sounds.Add(Signature(machine.CapturedEvents)))
            {
                distinct++;                       // matches no recorded sound
                notes += got;
            }
        }

        if (distinct < 2)
        {
            return 0;                             // silent, or the game's own idle, at most
        }

        // The count of distinct sounds ranks first and pitch writes only break ties, capped so
        // they never add up to another sound: three sounds with 1250 writes give 3999, two with 80
        // give 2080.
        return distinct * 1000 + Math.Min(notes, 999);
    }

    /// <summary>
    /// Addresses of the routines the ROM calls that may write to the sound chips,
    /// most-called first, each once; see <see cref="FindCandidateList"/>.
    /// </summary>
    public static List<ushort> FindCandidates(byte[] rom, int max = 16)
    {
        List<ushort> list = new();
        // With the Linear mapper every target is read at one load address; an address is listed
        // once.
        foreach (Candidate candidate in FindCandidateList(rom, RomMapper.Linear, max))
        {
            if (!list.Contains(candidate.Address))
            {
                list.Add(candidate.Address);
            }
        }

        return list;
    }

    /// <summary>
    /// Every call target in 4000-BFFF whose code writes to the PSG or SCC, under each
    /// bank for banked mappers, most-called first and at most <paramref name="max"/>;
    /// then up to <see cref="ExtraCallers"/> more of the most-called targets with at
    /// least three call sites.
    /// </summary>
    internal static List<Candidate> FindCandidateList(byte[] rom, RomMapper mapper, int max)
    {
        // The banked mappers' targets are tried in every bank instead of at one load address.
        bool banked = mapper is RomMapper.Ascii8 or RomMapper.Ascii16 or RomMapper.Konami
            or RomMapper.KonamiScc or RomMapper.RType;
        // Ascii16 and RType switch 16 KB banks, the others 8 KB.
        int bankSize = mapper is RomMapper.Ascii16 or RomMapper.RType ? 0x4000 : 0x2000;
        // An unbanked page-2 ROM loads at 8000, others at 4000.
        int loadBase = !banked && Cartridge.IsPage2Rom(rom) ? 0x8000 : 0x4000;

        Dictionary<ushort, int> counts = new();
        // Stopping two short of the end keeps both address bytes inside the ROM.
        for (int i = 0, end = rom.Length - 2; i < end; i++)
        {
            // 0xCD is call nn and the others are conditional calls; every byte offset is tried, so
            // operand and data bytes that match count as call sites too.
            if (rom[i] is 0xC4 or 0xCC or 0xCD or 0xD4 or 0xDC or 0xE4 or 0xEC or 0xF4 or 0xFC)
            {
                ushort address = (ushort)(rom[i + 1] | (rom[i + 2] << 8));
                if (address is >= 0x4000 and < 0xC000)
                {
                    counts[address] = counts.TryGetValue(address, out int n) ? n + 1 : 1;
                }
            }
        }

        List<Candidate> list = new();
        foreach (KeyValuePair<ushort, int> pair in counts)
        {
            ushort address = pair.Key;
            int sites = pair.Value;
            if (!banked)
            {
                // An unbanked ROM sits at its load address.
                int fixedOffset = address - loadBase;
                if (fixedOffset >= 0 && fixedOffset < rom.Length && WritesSound(rom, fixedOffset, 0, false, 0, loadBase))
                {
                    list.Add(new Candidate(address, -1, sites));
                }

                continue;
            }

            // Minus binds tighter than &, so this is the offset within the bank: 6123 with 8 KB
            // banks gives 0123, and bank 5 then reads file offset A123.
            int offset = address - 0x4000 & bankSize - 1;
            // A ROM smaller than one bank still gets one bank.
            int banks = Math.Max(1, rom.Length / bankSize);
            if (mapper == RomMapper.Konami && address < 0x6000)
            {
                banks = 1;   // below 0x6000 the Konami mapper holds one bank only
            }

            for (int bank = 0; bank < banks; bank++)
            {
                if (WritesSound(rom, bank * bankSize + offset, 0, true, bankSize, 0x4000))
                {
                    list.Add(new Candidate(address, bank, sites));
                }
            }
        }

        // Most-called first, then by address and bank.
        list.Sort((a, b) =>
        {
            // The tie-break on address and bank fixes the order, since the dictionary gives none
            // of its own.
            int bySites = b.Sites.CompareTo(a.Sites);
            return bySites != 0 ? bySites : a.Address != b.Address ? a.Address.CompareTo(b.Address) : a.Bank.CompareTo(b.Bank);
        });

        if (list.Count > max)
        {
            list = list.GetRange(0, max);
        }

        // Then the most-called routines not listed yet, with three call sites at least.
        HashSet<ushort> already = new();
        foreach (Candidate c in list)
        {
            already.Add(c.Address);
        }

        List<KeyValuePair<ushort, int>> byCalls = new(counts);
        byCalls.Sort((a, b) => b.Value.CompareTo(a.Value));
        foreach ((ushort address, int sites) in byCalls)
        {
            // The cap counts the whole list, so when fewer than max sound writers were found, more
            // than ExtraCallers further routines fit.
            if (list.Count >= max + ExtraCallers)
            {
                break;
            }

            // These go in with bank -1 and without the sound-write test; an address already listed
            // under any bank is not added again.
            if (sites >= 3 && already.Add(address))
            {
                list.Add(new Candidate(address, -1, sites));
            }
        }

        return list;
    }

    /// <summary>
    /// True when the code at <paramref name="start"/> writes to the sound chips within
    /// 768 bytes before a return: a BIOS WRTPSG call, an out to the PSG ports or to
    /// 98-9f, a store into 9800-9fff, or an out (c) with c set to a PSG port. Jumps and
    /// calls into 4000-bfff are followed, up to three levels deep, in the same bank when
    /// <paramref name="banked"/>; a jump ends the scan.
    /// </summary>
    private static bool WritesSound(byte[] rom, int start, int depth, bool banked, int bankSize, int loadBase)
    {
        // Depth 0 is the routine itself, so calls are followed three levels down.
        if (depth > 3 || start < 0 || start >= rom.Length)
        {
            return false;
        }

        int end = Math.Min(rom.Length - 1, start + 768);
        // The walk is byte by byte, not by instruction, so operand bytes can match the patterns;
        // stopping two short of end keeps operand reads in range.
        for (int i = start; i + 2 < end; i++)
        {
            byte op = rom[i];
            if (op is 0xC9 or 0xE9)
            {
                break;                            // ret / jp (hl)
            }

            if (op is 0xCD && rom[i + 2] == 0)    // call below 0x100: a BIOS routine
            {
                byte low = rom[i + 1];
                if (low is 0x90 or 0x93)          // WRTPSG / WRTPSGNR
                {
                    return true;
                }
            }

            if (op is 0xD3 && rom[i + 1] is 0xA0 or 0xA1)        // out a0/a1
            {
                return true;
            }

            if (op is 0xD3 && rom[i + 1] is >= 0x98 and <= 0x9F) // out 98-9f
            {
                return true;
            }

            if (op is 0x32 && rom[i + 2] is >= 0x98 and <= 0x9F) // ld (98xx-9fxx),a
            {
                return true;
            }

            if (op is 0x11 or 0x21 && rom[i + 2] is >= 0x98 and <= 0x9F)
            {
                // ld hl/de,98xx followed shortly by a store through hl or de.
                for (int j = Math.Min(end, i + 14), p = i + 3; p < j; p++)
                {
                    byte movOp = rom[p];
                    if (movOp is >= 0x70 and <= 0x77 or 0x12 or 0x36)
                    {
                        return true;
                    }
                }
            }

            if (op is 0x0E && rom[i + 1] is 0xA0 or 0xA1)
            {
                // ld c,a0/a1 followed shortly by out (c),r
                for (int j = Math.Min(end, i + 14), p = i + 2; p < j - 1; p++)
                {
                    if (rom[p] == 0xED && rom[p + 1] is 0x41 or 0x49 or 0x51 or 0x59 or 0x61 or 0x69 or 0x79)
                    {
                        return true;
                    }
                }
            }

            if (op is 0xC3 or 0xCD)                         // jp / call nn
            {
                ushort target = (ushort)(rom[i + 1] | (rom[i + 2] << 8));
                // Targets outside 4000-BFFF are not followed.
                if (target >= 0x4000 && target < 0xC000)
                {
                    // Banked code follows the target inside the bank the scan started in: start
                    // A123 with 8 KB banks has base A000, so a jump to 4456 reads A456. Unbanked
                    // targets below the load base give a negative offset and fail the range check.
                    int callee = banked ? start / bankSize * bankSize + (target - 0x4000 & bankSize - 1) : target - loadBase;
                    if (WritesSound(rom, callee, depth + 1, banked, bankSize, loadBase))
                    {
                        return true;
                    }
                }

                // Conditional jumps are neither followed nor stop the scan; a jp nn ends it
                // whatever its target wrote.
                if (op is 0xC3)
                {
                    break;                        // tail jump
                }
            }
        }

        return false;
    }
}
