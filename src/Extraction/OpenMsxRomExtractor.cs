using System.Diagnostics;
using System.Globalization;
using System.Text;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// The complete ROM-to-<see cref="MsxAudioLibrary"/> extraction over the user's own openMSX: one script
/// walks the profile's navigation, injects each id into the sound entry
/// (<see cref="RomExtractionProfile.SoundCallAddress"/>) with the id in <c>A</c>, and records one VGM
/// per id; the recordings are then imported into a library named after the profile.
/// </summary>
public static class OpenMsxRomExtractor
{
    /// <summary>
    /// Extracts <paramref name="options"/>' profile over openMSX: records each id (timing from
    /// <see cref="RomExtractionProfile.SecondsById"/> or the music/effect default), names every recording
    /// from the profile's names or its id, and returns the library plus the raw VGM files.
    /// </summary>
    public static ExtractionResult Extract(
        RomExtractionOptions options, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!File.Exists(options.RomPath))
        {
            throw new FileNotFoundException("ROM not found", options.RomPath);
        }
        RomExtractionProfile profile = options.Profile;
        // openMSX loads the resolved asset and the identity is built from its bytes; RomPath
        // itself is only used for naming.
        string asset = RomFile.Resolve(options.RomPath);
        MsxAudioIdentity identity = ExtractionIdentity.Create(profile, File.ReadAllBytes(asset));
        string work = Path.GetFullPath(options.WorkDirectory);
        string vgmDir = Path.Combine(work, "vgm");
        string dumpDir = Path.Combine(work, "dump");
        Directory.CreateDirectory(vgmDir);
        Directory.CreateDirectory(dumpDir);

        // Recordings an earlier run left in the folder are not this run's.
        HashSet<string> earlier = [.. Directory.GetFiles(vgmDir, "*.vgm")];
        string script = Path.Combine(work, "extract.tcl");
        File.WriteAllText(script, BuildScript(options, vgmDir, dumpDir), Encoding.ASCII);

        ProcessStartInfo psi = new()
        {
            FileName = options.OpenMsxPath,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-machine");
        psi.ArgumentList.Add(profile.Machine);
        psi.ArgumentList.Add("-cart");
        psi.ArgumentList.Add(Path.GetFullPath(asset));
        // Name the mapper explicitly when the profile knows it, rather than relying on openMSX's detection.
        if (!string.IsNullOrWhiteSpace(profile.RomType))
        {
            psi.ArgumentList.Add("-romtype");
            psi.ArgumentList.Add(profile.RomType);
        }
        psi.ArgumentList.Add("-script");
        psi.ArgumentList.Add(script);
        log?.Invoke($"openMSX: {options.OpenMsxPath} ({profile.Machine}) — script {script}");
        using (Process process = Process.Start(psi) ?? throw new InvalidOperationException("could not start openMSX"))
        {
            // There is no cancellation here, only the profile's timeout.
            if (!process.WaitForExit(TimeSpan.FromSeconds(options.TimeoutSeconds)))
            {
                // Any failure to kill is swallowed so the timeout is what gets reported.
                try { process.Kill(true); } catch { }
                throw new TimeoutException($"openMSX did not finish in {options.TimeoutSeconds:F0}s");
            }
        }

        MsxAudioLibrary library = new(profile.Name);
        library.Manifest.Identity = identity;
        library.Manifest.Source = "openMSX (" + Path.GetFileName(options.RomPath) + ")";
        Dictionary<int, string> vgmFiles = new();
        // One clips dictionary is shared by every import into this library.
        Dictionary<string, string> clips = new();
        foreach (int id in profile.Ids)
        {
            // The prefix matches the script's "id{id:00}", and openMSX numbers the file with four
            // digits, so id 7 looks for "id07????.vgm" and id 10 never takes id 100's. If several
            // of this run match, the first in sorted order is used.
            string? recording = Directory.GetFiles(vgmDir, $"id{id:00}????.vgm")
                .Where(f => !earlier.Contains(f)).OrderBy(f => f).FirstOrDefault();
            if (recording is null)
            {
                log?.Invoke($"id {id}: no VGM recorded");
                continue;
            }
            vgmFiles[id] = recording;
            string song = $"id_{id:00}";
            // A name from the profile takes precedence over the generated "id_NN", and the same
            // value is passed for both name arguments.
            string name = profile.Names.TryGetValue(id, out string? known) ? known : song;
            MsxAudioSong entry = VgmImporter.ImportFile(
                library, recording, profile.MusicIds.Contains(id), clips, log, name, name);
            entry.OriginalId = id;
        }

        return new ExtractionResult { Library = library, VgmFiles = vgmFiles };
    }

    /// <summary>
    /// The Tcl openMSX runs: define the injection and logging helpers, then schedule the profile's
    /// navigation presses in order (typed text one character per <c>TypeDelay</c>) and record one VGM
    /// per id in a window after it is injected. A final stop closes any open recording and exits.
    /// </summary>
    private static string BuildScript(RomExtractionOptions options, string vgmDirectory, string dumpDirectory)
    {
        RomExtractionProfile profile = options.Profile;
        StringBuilder tcl = new();
        string vgmTcl = ToTclPath(vgmDirectory);
        string dumpTcl = ToTclPath(dumpDirectory);

        tcl.AppendLine("set ::dumpdir {" + dumpTcl + "}");
        tcl.AppendLine("file mkdir $::dumpdir");
        // Throttle off for speed; renderer none, since only the VGMs are wanted.
        tcl.AppendLine("set throttle off");
        tcl.AppendLine("set renderer none");
        // The injection pushes the current PC as the return address and jumps to the sound entry
        // with the id in A.
        tcl.AppendLine("proc tap {row mask {dur 0.12}} { keymatrixdown $row $mask; after time $dur [list keymatrixup $row $mask] }");
        tcl.AppendLine("proc hold {row mask dur} { keymatrixdown $row $mask; after time $dur [list keymatrixup $row $mask] }");
        tcl.AppendLine("proc at {t script} { after time $t $script }");
        tcl.AppendLine("proc inject {id} {");
        tcl.AppendLine("  set sp [expr {[reg sp] - 2}]");
        tcl.AppendLine("  reg sp $sp");
        tcl.AppendLine("  poke16 $sp [reg pc]");
        tcl.AppendLine($"  reg pc {profile.SoundCallAddress}");    // the sound entry
        tcl.AppendLine("  reg a $id");
        tcl.AppendLine("}");
        // The log file is opened and closed on every call, so each line is written out before the
        // script's exit.
        tcl.AppendLine("proc lg {msg} { set f [open \"$::dumpdir/log.txt\" a]; puts $f $msg; close $f }");
        tcl.AppendLine();

        // Steps with equal times keep their profile order.
        foreach (KeyStep k in profile.Navigation.OrderBy(s => s.At))
        {
            string at = k.At.ToString("0.###", CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(k.Type))
            {
                // Each character gets its own time. For example, "RUN" at 10 s with a 0.2 s delay
                // types at 10, 10.2 and 10.4. Any character but a letter or digit goes in as a
                // Tcl \u escape, so a space, quote or bracket is typed rather than read as syntax.
                for (int i = 0; i < k.Type.Length; i++)
                {
                    double t = k.At + i * k.TypeDelay;
                    string character = char.IsAsciiLetterOrDigit(k.Type[i]) ? k.Type[i].ToString() : $"\\u{(int)k.Type[i]:X4}";
                    tcl.AppendLine($"at {t.ToString("0.###", CultureInfo.InvariantCulture)} [list type {character}]");
                }
            }
            else
            {
                tcl.AppendLine($"at {at} [list tap {k.Row} {k.Mask} {k.Duration.ToString("0.###", CultureInfo.InvariantCulture)}]");
            }
        }

        // Each id records from t0 to t0 + length, and the next one starts a second later. For
        // example, with FirstCaptureAt 30 and lengths 20 and 5, ids run 30–50 and 51–56, and the
        // script exits at 57.
        double t0 = profile.FirstCaptureAt;
        foreach (int id in profile.Ids)
        {
            // SecondsById wins. Otherwise music ids get SecondsPerSong and every other id gets
            // SecondsPerId.
            double length = profile.SecondsById.TryGetValue(id, out double secs)
                ? secs
                : profile.MusicIds.Contains(id) ? profile.SecondsPerSong : profile.SecondsPerId;
            string tStart = t0.ToString("0.###", CultureInfo.InvariantCulture);
            string tEnd = (t0 + length).ToString("0.###", CultureInfo.InvariantCulture);
            tcl.AppendLine($"at {tStart} {{");
            // A failure to start recording is caught into e and logged, and the injection still
            // goes ahead.
            tcl.AppendLine("  catch {");
            tcl.AppendLine($"    vgm_rec prefix \"id{id:00}\"");
            tcl.AppendLine($"    set ::vgm::directory {{{vgmTcl}}}");
            tcl.AppendLine("    ::vgm::set_next_filename");
            tcl.AppendLine("    vgm_rec start PSG SCC");
            tcl.AppendLine("  } e");
            tcl.AppendLine($"  lg \"id {id}: $e\"");
            tcl.AppendLine($"  inject {profile.StopId}");
            // The id goes in once the stop has settled: injected at the same moment, the stop's
            // call would resume at the sound entry with whatever A the id's call left.
            double settle = profile.StopSettleFrames / profile.RefreshRate;
            tcl.AppendLine($"  after time {settle.ToString("0.###", CultureInfo.InvariantCulture)} [list inject {id}]");
            tcl.AppendLine("}");
            tcl.AppendLine($"at {tEnd} {{ catch {{ vgm_rec stop }} }}");
            t0 += length + 1.0;
        }
        // The final stop and exit come one second after the last window closes.
        tcl.AppendLine($"at {t0.ToString("0.###", CultureInfo.InvariantCulture)} {{ catch {{ vgm_rec stop }}; exit }}");

        return tcl.ToString();
    }

    /// <summary>Tcl accepts forward slashes on every platform, and they spare the backslash quoting.</summary>
    private static string ToTclPath(string path) => path.Replace('\\', '/');
}
