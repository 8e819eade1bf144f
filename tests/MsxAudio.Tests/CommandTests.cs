/*
 * Runs each msxaudio command through `Cli.Run` with the arguments a user would type, then checks
 * the exit code, the printed text, and the files the command wrote. The input comes from the test
 * cartridge, from packages that `TestSongs` builds, or from files written here, all inside a
 * scratch folder. PSG output is judged by the set of periods `Periods` collects, not by exact
 * event order. The install test serves its own archive over a one-shot local HTTP listener, and
 * `TarGz` builds that archive.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Garmetix.MsxAudio.Export;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxAudio.Playback;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Tests;

/// <summary>One test a command, each run with the arguments a user types, on input made here.</summary>
public sealed class CommandTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _folder = Cli.NewFolder();

    /// <summary>
    /// This helper hides `System.IO.Path` inside the class, which is why the framework's Path is
    /// written out in full elsewhere in it.
    /// </summary>
    private string Path(string name) => System.IO.Path.Combine(_folder, name);

    /// <summary>The periods written to PSG channel A, from its fine and coarse registers.</summary>
    private static HashSet<int> Periods(VgmFile vgm)
    {
        HashSet<int> periods = [];
        int fine = 0;
        foreach (VgmEvent e in vgm.Events.Where(e => e.Kind == VgmEventKind.Psg))
        {
            if (e.P0 == 0) fine = e.P1;
            // `<<` binds tighter than `|`, so this is `fine | (P1 << 8)`.
            if (e.P0 == 1) periods.Add(fine | e.P1 << 8);
        }

        return periods;
    }

    [Fact]
    public void LibraryListsPackagesAndTheOnesItSkipped()
    {
        TestSongs.Package(_folder);
        File.WriteAllText(Path("broken.msxaudio"), "not a zip");

        (int code, string output) = Cli.Run("library", _folder);

        Assert.Equal(0, code);
        // The line for a package gives its quoted title, then its song and clip counts.
        Assert.Contains("\"Test game\"  1 songs, 1 clips", output);
        // A file with the package extension that is not a zip archive must be listed as skipped,
        // by its full path, without failing the command.
        Assert.Contains($"skipped {Path("broken.msxaudio")}", output);
    }

    [Fact]
    public void InfoPrintsTheSummaryAndHash()
    {
        string rom = Cli.WriteCartridge(_folder);

        (int code, string output) = Cli.Run("info", rom);

        Assert.Equal(0, code);
        // The summary line gives the size, the mapper with how it was chosen, and the INIT
        // address.
        Assert.Contains("16 KB · Linear (heuristic) · INIT 4010", output);
        // The info output must contain the ROM's SHA-1, written in lower-case hex.
        Assert.Contains(Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(rom))).ToLowerInvariant(), output);
    }

    [Fact]
    public void CaptureWritesTheTuneWithTheLoopItFound()
    {
        string rom = Cli.WriteCartridge(_folder);

        (int code, string output) = Cli.Run("capture", rom, "-o", Path("tune.vgm"), "--seconds", "40");

        Assert.True(code == 0, output);
        VgmFile vgm = VgmFile.Load(Path("tune.vgm"));
        // The tolerance is one decimal place, so the length must be within about 0.05 seconds of
        // the 40 asked for.
        Assert.Equal(40, vgm.TotalSeconds, 1);
        Assert.Equal(48, Periods(vgm).Count);
        Assert.True(vgm.HasLoop, output);
        // Capture must find a loop 4.8 seconds long in the tune.
        Assert.Equal(4.8, vgm.LoopSeconds, 2);
    }

    [Fact]
    public void RecordRunsTheCartridgeInOpenMsxAndPressesItsKeys()
    {
        string rom = Cli.WriteCartridge(_folder);

        (int code, string output) = Cli.Run("record", rom, "-o", Path("tune.vgm"), "--seconds", "8", "--keys", "START@4");

        Assert.True(code == 0, output);
        HashSet<int> periods = Periods(VgmFile.Load(Path("tune.vgm")));
        // The recording passes for this test only if both periods occur, which the key pressed at
        // second 4 is expected to produce.
        Assert.Contains(0x100, periods);
        Assert.Contains(0x080, periods);
    }

    [Fact]
    public void ScanPutsEachSoundIdIntoThePackage()
    {
        string rom = Cli.WriteCartridge(_folder);

        (int code, string output) = Cli.Run("scan", rom, "--last", "12", "-o", Path("scan.msxaudio"));

        Assert.True(code == 0, output);
        Assert.Contains("using 4100, id in A", output);
        using MsxAudioLibrary library = MsxAudioLibrary.Load(Path("scan.msxaudio"));
        // `?? 0` turns a missing id into 0, so any song without an original id fails the
        // comparison.
        Assert.Equal([1, 2], library.Songs.Select(s => s.OriginalId ?? 0));
        Assert.All(library.Songs, song => Assert.Equal(4.8, library.LoadVgm(song).LoopSeconds, 2));
        // With `--last 12`, ids 1 and 2 become songs and 3 to 8 become clips, so the scan splits
        // sounds into the two kinds.
        Assert.Equal([3, 4, 5, 6, 7, 8], library.Clips.Select(s => s.OriginalId ?? 0));
    }

    [Fact]
    public void ExtractRecordsEachProfileIdAndKnowsWhenThePackageIsCurrent()
    {
        string rom = Cli.WriteCartridge(_folder);
        RomExtractionProfiles.Save(new RomExtractionProfile
        {
            GameId = "tune",
            Variant = "test",
            Name = "Tune",
            RomSha1 = [Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(rom)))],
            SoundCallAddress = TestCartridge.SoundRoutine,
            StopId = 0,
            Ids = [1, 3],
            MusicIds = [1],
            Names = new() { [1] = "Theme" },
            FirstCaptureAt = 3,
            SecondsPerSong = 6,
            SecondsPerId = 2,
            // The space bar is the trigger that switches to tune 2.
            Navigation = [new KeyStep { At = 4, Type = " " }],
        }, Path("tune.json"));
        // A recording of id 1 that an earlier run left in the work folder.
        string recordings = Directory.CreateDirectory(System.IO.Path.Combine(MsxAudioPaths.ForGame("tune"), "vgm")).FullName;
        // The file name holds the id, 1, and the recording sits in the game's work folder under
        // `MsxAudioPaths.ForGame("tune")`. The run must still end with the theme and the clip
        // checked below.
        File.WriteAllBytes(System.IO.Path.Combine(recordings, "id010001.vgm"), VgmWriter.Write(TestSongs.Tune(1)));
        string[] extract = ["extract", rom, "--profile", Path("tune.json"), "-o", Path("tune.msxaudio")];

        (int code, string output) = Cli.Run(extract);

        Assert.True(code == 0, output);
        using (MsxAudioLibrary library = MsxAudioLibrary.Load(Path("tune.msxaudio")))
        {
            MsxAudioSong theme = Assert.Single(library.Songs);
            // Ids 1 and 3 are both extracted, and only 1 is in `MusicIds`, so one song and one
            // clip are expected. The song takes its name from `Names`.
            Assert.Equal(("Theme", 1), (theme.Name, theme.OriginalId));
            Assert.Contains(0x100, Periods(library.LoadVgm(theme)));
            Assert.Contains(0x080, Periods(library.LoadVgm(theme)));
            MsxAudioSong effect = Assert.Single(library.Clips);
            Assert.Equal(3, effect.OriginalId);
            Assert.Contains(0x290, Periods(library.LoadVgm(effect)));
            Assert.True(library.Manifest.Identity!.Complete);
        }

        // The same arguments run a second time against the finished package must report it as
        // current.
        Assert.Contains("is already current", Cli.Run(extract).Output);
    }

    [Fact]
    public void ProfileWritesOneListingTheRomToStartFrom()
    {
        string rom = Cli.WriteCartridge(_folder);

        (int code, _) = Cli.Run("profile", rom, "-o", Path("tune.json"));

        Assert.Equal(0, code);
        // A new profile must list exactly the SHA-1 that `RomInfo.Analyze` gives for the ROM.
        Assert.Equal([RomInfo.Analyze(rom).Sha1], RomExtractionProfiles.Load(Path("tune.json")).RomSha1);
    }

    [Fact]
    public void ImportPackagesAFolderOfVgmFiles()
    {
        string vgms = Directory.CreateDirectory(Path("vgms")).FullName;
        File.WriteAllBytes(System.IO.Path.Combine(vgms, "b.vgm"), VgmWriter.Write(TestSongs.Tune(3)));
        // The files are written as b and then a, so the a-then-b order expected below must come
        // from sorting by name, not from writing order. The clip ids are the file names without
        // their extension.
        File.WriteAllBytes(System.IO.Path.Combine(vgms, "a.vgm"), VgmWriter.Write(TestSongs.Tune(2)));

        (int code, string output) = Cli.Run("import", vgms, "--sfx", "--title", "Effects", "-o", Path("fx.msxaudio"));

        Assert.True(code == 0, output);
        using MsxAudioLibrary library = MsxAudioLibrary.Load(Path("fx.msxaudio"));
        Assert.Equal("Effects", library.Manifest.Title);
        // `--sfx` makes every file a clip, so no songs are expected.
        Assert.Equal(["a", "b"], library.Clips.Select(c => c.Id));
        Assert.Empty(library.Songs);
    }

    [Fact]
    public void RenderWritesAWavAtTheLoudnessAskedFor()
    {
        string package = TestSongs.Package(_folder);

        (int code, string output) = Cli.Run("render", package, "theme", "-o", Path("theme.wav"), "--loops", "3", "--lufs", "-16");

        Assert.True(code == 0, output);
        Assert.Contains("-16.0 LUFS", output);
        // The decoded samples interleave two channels, so the length in seconds is the sample
        // count divided by 2 and by the rate.
        DecodedWav wav = WavDecoder.Decode(File.ReadAllBytes(Path("theme.wav")));
        // The head up to the loop's end, then two more passes of the loop.
        Assert.Equal(2 + 5 * 3, wav.Samples.Length / 2 / (double)wav.SampleRate, 2);
        // A missing input must print one error line built from the exception message.
        Assert.Equal($"error: Could not find file '{Path("none.vgm")}'.\n", Cli.Run("render", Path("none.vgm")).Output);
    }

    [Fact]
    public void MidiTranscribesASongByItsOriginalId()
    {
        string package = TestSongs.Package(_folder);

        (int code, string output) = Cli.Run("midi", package, "1", "-o", Path("theme.mid"));

        Assert.True(code == 0, output);
        byte[] midi = File.ReadAllBytes(Path("theme.mid"));
        // Every standard MIDI file starts with the `MThd` chunk tag.
        Assert.Equal("MThd"u8.ToArray(), midi[..4]);
        // The tempo track, then the track of the PSG channel that plays the notes.
        Assert.Equal(2, midi[11]);
        // Song 1 is the theme, whose loop the tempo track marks; clip 3 has none.
        Assert.True(midi.AsSpan().IndexOf("loopStart"u8) > 0);
    }

    [Fact]
    public void PlayMixesSongsAndClipsThroughTheDevice()
    {
        string package = TestSongs.Package(_folder);

        (int code, string output) = Cli.Run("play", package, "theme", "3", "--seconds", "2", "-o", Path("play.wav"));

        Assert.True(code == 0, output);
        DecodedWav wav = WavDecoder.Decode(File.ReadAllBytes(Path("play.wav")));
        // Two seconds of stereo at 48000 Hz is 2 × 48000 × 2 = 192000 samples.
        Assert.Equal(2 * 48000 * 2, wav.Samples.Length);
        Assert.Contains(wav.Samples, sample => Math.Abs(sample) > 0.01f);
        // The clip is heard over the song: the song alone sounds otherwise.
        Cli.Run("play", package, "theme", "--seconds", "2", "-o", Path("theme.wav"));
        Assert.NotEqual(WavDecoder.Decode(File.ReadAllBytes(Path("theme.wav"))).Samples, wav.Samples);
        // A negative length plays the least there is: nothing.
        Assert.Equal(0, Cli.Run("play", package, "theme", "--seconds", "-1", "-o", Path("none.wav")).Code);
    }

    [Fact]
    public async Task InstallFetchesMsxScopeAndThenFindsItInstalled()
    {
        // Asking for openmsx must print a hint to pass the path with `--openmsx`, not install
        // anything.
        Assert.Contains("point at it with --openmsx", Cli.Run("install", "openmsx").Output);
        byte[] archive = TarGz("MSXScope", "#!/bin/sh\n"u8.ToArray());
        string url = Serve(archive);
        // The release gives the archive's exact length and its SHA-256 in hex, and the installer
        // is given these values to check the download against.
        MsxScopeRelease release = new("v1", MsxScopeInstaller.AssetName!, url, archive.Length,
                                      Convert.ToHexString(SHA256.HashData(archive)));

        // The second argument is passed as null here.
        string installed = await MsxScopeInstaller.InstallAsync(release, null);

        Assert.Equal("#!/bin/sh\n", File.ReadAllText(installed));
        (int code, string output) = Cli.Run("install", "msxscope");
        Assert.Equal(0, code);
        // After the install, the command must find the binary it put in place and report it.
        Assert.Contains($"already installed: {installed}", output);
    }

    private static byte[] TarGz(string name, byte[] contents)
    {
        using MemoryStream file = new();
        // `leaveOpen` is true so the MemoryStream can still be read after the gzip stream is
        // disposed. The inner block has to end first, closing the tar writer and then gzip, so the
        // gzip data is written out before `ToArray`.
        using (System.IO.Compression.GZipStream gzip = new(file, System.IO.Compression.CompressionLevel.Fastest, true))
        using (System.Formats.Tar.TarWriter tar = new(gzip))
        {
            tar.WriteEntry(new System.Formats.Tar.PaxTarEntry(System.Formats.Tar.TarEntryType.RegularFile, name)
            {
                DataStream = new MemoryStream(contents),
            });
        }

        return file.ToArray();
    }

    /// <summary>Serves the bytes once, on 127.0.0.1, and returns their address.</summary>
    private static string Serve(byte[] body)
    {
        // Port 0 lets the system choose a free port, which is read back and then used for the HTTP
        // listener.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The task answers one request, with any path, and then stops the listener, so a second
        // download would not be answered.
        _ = Task.Run(async () =>
        {
            HttpListenerContext context = await listener.GetContextAsync();
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            listener.Stop();
        });
        return $"http://127.0.0.1:{port}/release";
    }
}
