using System.Diagnostics;
using System.Globalization;
using System.Text;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// Records a ROM's audio with the user's own openMSX: a Tcl script boots the cartridge, taps the
/// requested keys at their times, records the sound chips with <c>vgm_rec</c> and exits.
/// </summary>
public static class OpenMsxCapture
{
    /// <summary>
    /// Key times and the recording's end are offset by this boot delay, and recording is armed half
    /// a second before it.
    /// </summary>
    private const double BootSeconds = 4;

    /// <summary>The openMSX machine the capture runs on.</summary>
    public const string DefaultMachine = "C-BIOS_MSX2+_JP";

    public static string Record(
        string openMsxPath, string romPath, string outputVgm, double seconds,
        IReadOnlyList<KeyPress> keys, string workDirectory, Action<string>? log, CancellationToken token)
    {
        string work = Path.GetFullPath(workDirectory);
        string vgm = Path.Combine(work, "vgm");
        // Start empty: openMSX numbers its recordings, so a leftover from an earlier run
        // would otherwise be indistinguishable from the one this invocation produced.
        if (Directory.Exists(vgm))
        {
            Directory.Delete(vgm, true);
        }
        Directory.CreateDirectory(vgm);

        string script = Path.Combine(work, "capture.tcl");
        File.WriteAllText(script, BuildScript(vgm, seconds, keys), Encoding.ASCII);

        ProcessStartInfo psi = new() { FileName = openMsxPath, UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("-machine");
        psi.ArgumentList.Add(DefaultMachine);
        psi.ArgumentList.Add("-cart");
        psi.ArgumentList.Add(Path.GetFullPath(romPath));
        psi.ArgumentList.Add("-script");
        psi.ArgumentList.Add(script);
        log?.Invoke($"openMSX: recording {seconds:0} s of {Path.GetFileName(romPath)}");

        using Process process = Process.Start(psi)
            ?? throw new InvalidOperationException("could not start openMSX");
        // The script ends itself with `exit`; this wait only guards against a process that never does.
        DateTime deadline = DateTime.UtcNow.AddMinutes(10);
        // Polling every 300 ms lets cancellation and the deadline be noticed while openMSX runs.
        while (!process.WaitForExit(300))
        {
            if (token.IsCancellationRequested || DateTime.UtcNow > deadline)
            {
                // Kill throws InvalidOperationException when the process has already exited
                // between the checks.
                try { process.Kill(true); } catch (InvalidOperationException) { }
                // Cancellation takes precedence: it throws OperationCanceledException, and only a
                // timeout reaches the TimeoutException.
                token.ThrowIfCancellationRequested();
                throw new TimeoutException("openMSX did not finish in 10 minutes");
            }
        }
        // When several recordings exist, the largest one is kept.
        string? recording = Directory.GetFiles(vgm, "*.vgm").OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
        if (recording is null)
        {
            throw new InvalidDataException(
                "openMSX did not record anything (is the machine installed? check that the ROM runs in openMSX)");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputVgm))!);
        File.Copy(recording, outputVgm, true);
        log?.Invoke($"openMSX: wrote {Path.GetFileName(outputVgm)} ({new FileInfo(outputVgm).Length / 1024} KB)");
        return outputVgm;
    }

    /// <summary>
    /// The Tcl that does the work: throttle off for speed, the key presses at their times, one recording
    /// with <c>vgm_rec</c>, then exit.
    /// </summary>
    private static string BuildScript(string vgmDirectory, double seconds, IReadOnlyList<KeyPress> keys)
    {
        string dir = vgmDirectory.Replace('\\', '/');
        StringBuilder tcl = new();
        tcl.AppendLine("set throttle off");
        tcl.AppendLine("set renderer none");
        tcl.AppendLine("proc tap {row mask {dur 0.12}} { keymatrixdown $row $mask; after time $dur [list keymatrixup $row $mask] }");
        tcl.AppendLine("proc at {t script} { after time $t $script }");
        foreach (KeyPress key in keys)
        {
            (int row, int mask) = ToMatrix(key);
            // For example START@37 is tapped at 41 s.
            tcl.AppendLine($"at {Seconds(BootSeconds + key.Seconds)} [list tap {row} {mask}]");
        }
        // At 3.5 s recording is already running before any key press, since parsed key times are
        // never below zero (3.5 s + 0 s at the earliest).
        tcl.AppendLine($"at {Seconds(BootSeconds - 0.5)} {{");
        tcl.AppendLine($"  catch {{ vgm_rec prefix \"capture\" }}");
        tcl.AppendLine($"  set ::vgm::directory {{{dir}}}");
        tcl.AppendLine($"  catch {{ ::vgm::set_next_filename }}");
        // Try the widest chip set first and fall back to fewer chips when the machine lacks one.
        tcl.AppendLine("  foreach chips {{PSG SCC MSX-MUSIC} {PSG SCC} {PSG}} {");
        tcl.AppendLine("    if {![catch { vgm_rec start {*}$chips }]} { break }");
        tcl.AppendLine("  }");
        tcl.AppendLine("}");
        // For example, 20 seconds of capture stops and exits at 24 s.
        tcl.AppendLine($"at {Seconds(BootSeconds + seconds)} {{ catch {{ vgm_rec stop }}; exit }}");
        return tcl.ToString();
    }

    /// <summary>
    /// Tcl needs a dot as the decimal separator whatever the current culture; for example 3.5 gives
    /// "3.5" and 4 gives "4".
    /// </summary>
    private static string Seconds(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Converts the shared joystick button vocabulary into keys of the keyboard matrix.</summary>
    private static (int Row, int Mask) ToMatrix(KeyPress key)
    {
        // Every button index above 3 becomes SPACE, so TRIGGER-B (5) presses the same key as
        // START.
        if (key.Row != KeyPress.JoystickRow)
        {
            return (key.Row, key.Mask); // already a genuine keyboard row/mask pair
        }
        // The cursor keys and SPACE on keyboard row 8 stand in for the joystick.
        return key.Mask switch
        {
            0 => (8, 32),    // UP
            1 => (8, 64),    // DOWN
            2 => (8, 16),    // LEFT
            3 => (8, 128),   // RIGHT
            _ => (8, 1),     // FIRE / START
        };
    }
}
