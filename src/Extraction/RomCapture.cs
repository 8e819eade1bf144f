/*
 * Runs a ROM inside the in-process MiniMsx emulator for a fixed number of video frames and turns
 * the captured chip writes into a VgmFile. Run boots the machine, replays a key script frame by
 * frame, then builds the VGM, takes its own loop or one found by VgmLoopFinder, and counts pitch
 * writes to judge whether music was captured. AutoPlayScript supplies the key script when none is
 * given and auto-play is on.
 */
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// Drive an MSX ROM's own interrupt-hook driver and capture the sound-chip
/// writes it produces, optionally pressing keys along the way.
/// </summary>
public static class RomCapture
{
    public static RomCaptureResult Run(RomCaptureOptions options,
                                       Action<string>? log = null,
                                       Action<int, int>? progress = null,
                                       CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!File.Exists(options.RomPath))
            throw new FileNotFoundException("ROM not found", options.RomPath);
        // A .zip is accepted wherever a ROM path is:
        // the cartridge inside is extracted once and reused.
        string romPath = RomFile.Resolve(options.RomPath);
        byte[] rom = File.ReadAllBytes(romPath);

        // Auto defers to RomInfo's analysis of the ROM bytes; any other value is used as given.
        RomMapper mapper = options.Mapper == RomMapper.Auto
            ? RomInfo.Analyze(rom).Mapper
            : options.Mapper;
        var machine = new MiniMsx(rom, mapper)
        {
            CapturePsg = options.CapturePsg,
            CaptureScc = options.CaptureScc,
            RefreshRate = options.RefreshRate
        };
        log?.Invoke($"booting {Path.GetFileName(romPath)} ({rom.Length / 1024} KB)...");
        // The returned flag feeds the warning below and RomCaptureResult.Hooked; the log shows
        // KeyHook when it is set and TimerHook otherwise.
        bool hooked = machine.Boot(4000000);
        (RomMapper detected, bool scc) = machine.CartridgeInfo;
        if (log != null)
            log($"mapper={RomMapperNames.Name(detected)}{(scc ? " +SCC" : "")}, " +
                $"hook={(machine.InterruptHook == 0 ? "none" : machine.KeyHook != 0 ? $"{machine.KeyHook:X4}" : $"{machine.TimerHook:X4}")}");
        if (!hooked)
            log?.Invoke("warning: no interrupt hook installed; the driver may never advance");
        // Called after Boot and before the first recorded frame, so the frame loop's writes are
        // what BuildVgm sees.
        machine.ResetCapture(includeChipState: false);

        int framesPerSecond = machine.FramesPerSecond;
        // At least one frame: 10 s at 60 frames per second gives 600 frames, while 0.001 s rounds
        // to 0 and is raised to 1.
        int frames = Math.Max(1, (int)Math.Round(options.Seconds * framesPerSecond));
        var presses = new List<(int, KeyPress)>();
        var keys = options.Keys;
        // The auto-play script is used only when the caller gave no keys at all.
        if (keys.Count == 0 && options.AutoPlay) keys = AutoPlayScript(options.Seconds);
        foreach (KeyPress k in keys)
        {
            // Press times become frame numbers; at 60 frames per second a press at 1.0 s lands on
            // frame 60.
            presses.Add(((int)Math.Round(k.Seconds * framesPerSecond), k));
            log?.Invoke($"press {k}");
        }

        int progressed = -1;
        for (int frame = 0; frame < frames; frame++)
        {
            // Cancellation is checked every 32 frames, starting with frame 0.
            if ((frame & 31) == 0) token.ThrowIfCancellationRequested();
            foreach ((int at, KeyPress key) in presses)
            {
                if (frame == at) machine.PressKey(key.Row, key.Mask, true);
                else if (frame == at + 12) machine.PressKey(key.Row, key.Mask, false);
            }
            machine.Frame(options.FrameBudget);
            int second = frame / framesPerSecond;
            // Starting from -1 makes frame 0 report; after that a line is logged once per whole
            // second of emulated time.
            if (second != progressed)
            {
                progressed = second;
                log?.Invoke($"  {second,3}s  {machine.EventCount,6} writes");
                progress?.Invoke(frame, frames);
            }
        }
        progress?.Invoke(frames, frames);

        // The length is set from the frame count, so it covers the whole run even when the final
        // frames wrote nothing.
        VgmFile vgm = machine.BuildVgm(
            Path.GetFileNameWithoutExtension(romPath),
            totalSamples: frames * machine.SamplesPerFrame);

        (double start, double length)? loop = null;
        if (vgm.HasLoop)
            loop = (vgm.LoopStartSeconds, vgm.LoopSeconds);
        else
        {
            (double start, double length)? found = VgmLoopFinder.Find(vgm);
            if (found != null)
            {
                vgm.SetLoop(found.Value.start, found.Value.length);
                loop = found;
            }
        }
        if (log != null)
            log($"{vgm.Events.Count} writes, {vgm.TotalSeconds:0.0}s" +
                (loop is { } lp ? $", loop {lp.start:0.000}s + {lp.length:0.000}s" : ", no loop detected"));

        int noteWrites = 0;
        foreach (VgmEvent e in vgm.Events)
            if (e.Kind == VgmEventKind.Psg ? e.P0 <= 5 : e.P0 is 1 or 3)
                noteWrites++;
        IReadOnlyList<string> diagnosis = machine.Diagnose();
        if (noteWrites < 20)
        {
            log?.Invoke($"warning: only {noteWrites} pitch writes — no music captured; " +
                 "try a longer duration, a key script (e.g. START@1) or auto-play");
            foreach (string step in diagnosis) log?.Invoke("  why: " + step);
        }
        return new RomCaptureResult
        {
            Vgm = vgm,
            Mapper = detected,
            Scc = scc,
            Hooked = hooked,
            Hook = machine.InterruptHook,
            Loop = loop,
            NoteWrites = noteWrites,
            Diagnosis = diagnosis,
            UsesFm = machine.FmWrites > 0,
            UsesY8950 = machine.Y8950Writes > 0,
            UsesSccPlus = machine.SccPlusWrites > 200,
            RefreshRate = machine.RefreshRate
        };
    }

    /// <summary>Key script used for auto-play: a press at 1 s, then
    /// alternating presses every 3 s until a second before the end.</summary>
    public static List<KeyPress> AutoPlayScript(double seconds)
    {
        var script = new List<KeyPress> { new(1.0, 15, 4) };
        bool arrow = true;
        for (double at = 4.0; at < seconds - 1.0; at += 3.0)
        {
            // With 12 s the script is row 15 mask 4 at 1 s, then row 8 mask 0 at 4 s, row 15 mask
            // 4 at 7 s and row 8 mask 0 at 10 s; 13 s fails the limit of 11 s.
            script.Add(arrow ? new(at, 8, 0) : new KeyPress(at, 15, 4));
            arrow = !arrow;
        }
        return script;
    }
}
