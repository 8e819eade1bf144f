/*
 * Runs the msxaudio command line. Run takes the first argument as the command and gives the rest
 * to an Arguments parser, built with the options and flags that command accepts. The command
 * method then reads its inputs, hands the work to the extraction, export or playback classes,
 * writes its file and prints a line saying so. Output paths default to the input's name with a new
 * extension in the current folder. Any exception of the types Run filters on becomes one printed
 * line and exit code 1, so commands signal bad input by throwing rather than by returning codes.
 */
using System.Globalization;
using System.Text.Json;
using Garmetix.MsxAudio.Export;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Playback;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio;

/// <summary>
/// The <c>msxaudio</c> command: reads its arguments, hands each job to the classes that do it and
/// prints what they return. An error prints one line and exits 1.
/// </summary>
public static class Program
{
    /// <summary>
    /// Printed when no command or an unknown one is given; each line here should match an arm of
    /// the switch in Run and the option lists passed to its Arguments.
    /// </summary>
    private const string Usage = """
        usage: msxaudio <command> [arguments]
          library [ROOT]
          info ROM
          capture ROM [-o OUT.vgm] [--seconds S] [--keys SCRIPT] [--autoplay] [--mapper NAME] [--rate HZ]
          record ROM [-o OUT.vgm] [--seconds S] [--keys SCRIPT] [--openmsx PATH]
          scan ROM [-o PACKAGE] [--routine HEX] [--bank N] [--id-mode A|HL|DE|BC] [--first N] [--last N] [--seconds S] [--mapper NAME]
          extract ROM [--profile FILE] [--openmsx PATH] [-o PACKAGE]
          profile ROM [-o FILE]
          import FOLDER [-o PACKAGE] [--title T] [--sfx] [--manifest FILE]
          render INPUT [ID] [-o OUT.wav] [--profile NAME] [--loops N] [--lufs TARGET]
          midi INPUT [ID] [-o OUT.mid] [--no-quantize] [--no-chords]
          play PACKAGE ID... [-o OUT.wav] [--seconds S] [--profile NAME]
          install openmsx|msxscope
        """;

    /// <summary>
    /// Run's return value becomes the process exit code: 0 for success, 1 for any failure.
    /// </summary>
    public static int Main(string[] args) => Run(args, Console.Out);

    /// <summary>Runs one command, writing everything it prints to <paramref name="output"/>.</summary>
    public static int Run(string[] args, TextWriter output)
    {
        // With nothing to run, the usage text is shown and the exit code is still 1.
        if (args.Length == 0)
        {
            output.WriteLine(Usage);
            return 1;
        }

        // Drops the command name, so index 0 of each command's positional arguments is its first
        // real argument, such as the ROM.
        string[] rest = args[1..];
        try
        {
            // Each arm lists the options that take a value and the flags, space-separated, so a
            // misspelt option throws before the command does any work. Install is async and is
            // awaited synchronously here; GetResult rethrows the task's own exception, not an
            // AggregateException, so the filter below still matches it.
            return args[0] switch
            {
                "library" => Library(new Arguments(rest, ""), output),
                "info" => Info(new Arguments(rest, ""), output),
                "capture" => Capture(new Arguments(rest, "-o --seconds --keys --mapper --rate", "--autoplay"), output),
                "record" => Record(new Arguments(rest, "-o --seconds --keys --openmsx"), output),
                "scan" => Scan(new Arguments(rest, "-o --routine --bank --id-mode --first --last --seconds --mapper"), output),
                "extract" => Extract(new Arguments(rest, "--profile --openmsx -o"), output),
                "profile" => Profile(new Arguments(rest, "-o"), output),
                "import" => Import(new Arguments(rest, "-o --title --manifest", "--sfx"), output),
                "render" => Render(new Arguments(rest, "-o --profile --loops --lufs"), output),
                "midi" => Midi(new Arguments(rest, "-o", "--no-quantize --no-chords"), output),
                "play" => Play(new Arguments(rest, "-o --seconds --profile"), output),
                "install" => Install(new Arguments(rest, ""), output).GetAwaiter().GetResult(),
                _ => Fail(output, Usage),
            };
        }
        catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException
            or FormatException or JsonException or InvalidOperationException or HttpRequestException
            or TimeoutException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // A FileNotFoundException whose message lacks its file gets the file appended. For
            // example, FindOpenMsx's "no openMSX there" is printed as "error: no openMSX there:
            // PATH".
            string where = error is FileNotFoundException { FileName: { } file } && !error.Message.Contains(file)
                ? $": {file}" : string.Empty;
            return Fail(output, $"error: {error.Message}{where}");
        }
    }

    private static int Fail(TextWriter output, string message)
    {
        output.WriteLine(message);
        return 1;
    }

    private static int Library(Arguments arguments, TextWriter output)
    {
        // With no ROOT argument the library home is used, after EnsureHome has made sure it
        // exists.
        string root = arguments.Optional(0) ?? MsxAudioPaths.EnsureHome();
        AudioCatalogResult result = AudioCatalog.Scan(root);
        foreach (AudioCatalogPackage package in result.Packages)
        {
            output.WriteLine($"{package.Path}  \"{package.Manifest.Title}\"  " +
                             $"{package.Manifest.Songs.Count} songs, {package.Manifest.Clips.Count} clips");
        }

        foreach (AudioCatalogIssue issue in result.Issues)
        {
            output.WriteLine($"skipped {issue.Path}: {issue.Message}");
        }

        // Packages and skipped issues are printed either way, but a ROOT that does not exist gives
        // exit code 1.
        return Directory.Exists(root) ? 0 : 1;
    }

    private static int Info(Arguments arguments, TextWriter output)
    {
        RomInfo info = RomInfo.Analyze(arguments.Required(0, "ROM"));
        output.WriteLine(info.Summary);
        output.WriteLine($"SHA-1 {info.Sha1}");
        return 0;
    }

    private static int Capture(Arguments arguments, TextWriter output)
    {
        string rom = arguments.Required(0, "ROM");
        // The capture defaults, 20 seconds at 60 Hz, mirror RomCaptureOptions' own defaults, so
        // leaving out an option changes nothing.
        RomCaptureOptions options = new()
        {
            RomPath = rom,
            Mapper = arguments.Mapper(),
            AutoPlay = arguments.Has("--autoplay"),
            Seconds = arguments.Number("--seconds", 20),
            RefreshRate = arguments.Number("--rate", 60),
        };
        // Keys has no init accessor, so the parsed key script is added after the options object is
        // built.
        options.Keys.AddRange(KeyPress.ParseScript(arguments.Option("--keys")));
        RomCaptureResult result = RomCapture.Run(options, output.WriteLine);
        string path = arguments.Option("-o") ?? OutputBeside(rom, ".vgm");
        // When no loop was seen, Loop is null and both loop points passed to the writer are null.
        File.WriteAllBytes(path, VgmWriter.Write(result.Vgm, 0, result.Loop?.First, result.Loop?.Second));
        foreach (string note in result.Diagnosis)
        {
            output.WriteLine($"  {note}");
        }

        output.WriteLine($"wrote {path}");
        return 0;
    }

    private static int Record(Arguments arguments, TextWriter output)
    {
        string rom = arguments.Required(0, "ROM");
        // The resolved path is what openMSX loads. The unresolved argument still names the output
        // file and the work folder.
        string romPath = RomFile.Resolve(rom);
        string path = arguments.Option("-o") ?? OutputBeside(rom, ".vgm");
        OpenMsxCapture.Record(
            FindOpenMsx(arguments), romPath, path, arguments.Number("--seconds", 20),
            KeyPress.ParseScript(arguments.Option("--keys")),
            MsxAudioPaths.ForGame(Path.GetFileNameWithoutExtension(rom)), output.WriteLine, CancellationToken.None);
        return 0;
    }

    private static int Scan(Arguments arguments, TextWriter output)
    {
        string rom = arguments.Required(0, "ROM");
        string? mode = arguments.Option("--id-mode");
        // The routine is hex with any "0x" removed, so "0x4010" and "4010" both give 0x4010. Text
        // that is not hex throws FormatException, and an unknown --id-mode makes Enum.Parse throw
        // ArgumentException; both are reported by Run. The numeric options are cast to int, which
        // truncates, so "--bank 2.7" selects bank 2.
        RomScanOptions options = new()
        {
            RomPath = rom,
            Mapper = arguments.Mapper(),
            SoundCallAddress = arguments.Option("--routine") is { } routine
                ? int.Parse(routine.Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : 0,
            SoundCallBank = (int)arguments.Number("--bank", -1),
            IdMode = mode is null ? null : Enum.Parse<SoundIdMode>(mode, ignoreCase: true),
            FirstId = (int)arguments.Number("--first", 1),
            LastId = (int)arguments.Number("--last", 64),
            SecondsPerId = arguments.Number("--seconds", 30),
        };
        RomScanResult result = RomSoundScan.Run(options, output.WriteLine);
        using MsxAudioLibrary library = new(Path.GetFileNameWithoutExtension(rom));
        foreach (RomScanSong song in result.Songs)
        {
            // Ids are padded to two digits: id 7 becomes "id_07", while 123 stays "id_123".
            string id = $"id_{song.Id:00}";
            // Music becomes a song carrying its loop points; anything else becomes a clip, which
            // stores no loop.
            if (song.Music)
            {
                library.AddSong(id, id, song.Vgm, song.Loop, song.LoopStart, song.LoopSeconds, song.Id);
            }
            else
            {
                library.AddClip(id, id, song.Vgm, song.Id);
            }
        }

        foreach (string note in result.Diagnosis)
        {
            output.WriteLine($"  {note}");
        }

        return Save(library, arguments.Option("-o") ?? OutputBeside(rom, ".msxaudio"), output);
    }

    private static int Extract(Arguments arguments, TextWriter output)
    {
        string rom = arguments.Required(0, "ROM");
        byte[] image = File.ReadAllBytes(RomFile.Resolve(rom));
        // A given --profile file wins. Otherwise the ROM image must match a built-in profile, or
        // the command stops with a hint to write a profile first.
        RomExtractionProfile profile = arguments.Option("--profile") is { } file
            ? RomExtractionProfiles.Load(file)
            : RomExtractionProfiles.FindForRom(image)
              ?? throw new InvalidDataException("no built-in profile knows this ROM: write one with 'msxaudio profile' and pass it with --profile");
        string target = arguments.Option("-o") ?? MsxAudioPaths.PackagePath(profile.GameId!, profile.Variant!);
        // The package at the target is compared by profile and the ROM's SHA-1, so rerunning on an
        // unchanged ROM skips the slow openMSX extraction and exits 0.
        if (RomExtractionProfiles.IsCurrentPackage(target, profile, ExtractionIdentity.Create(profile, image).RomSha1))
        {
            output.WriteLine($"{target} is already current");
            return 0;
        }

        ExtractionResult result = OpenMsxRomExtractor.Extract(new RomExtractionOptions
        {
            RomPath = rom,
            OpenMsxPath = FindOpenMsx(arguments),
            Profile = profile,
            WorkDirectory = MsxAudioPaths.ForGame(profile.GameId ?? Path.GetFileNameWithoutExtension(rom)),
        }, output.WriteLine);
        using MsxAudioLibrary library = result.Library;
        return Save(library, target, output);
    }

    private static int Profile(Arguments arguments, TextWriter output)
    {
        string rom = arguments.Required(0, "ROM");
        byte[] image = File.ReadAllBytes(RomFile.Resolve(rom));
        // Without a matching built-in profile, a blank one holding only the ROM's SHA-1 is
        // written, as a starting point to edit and pass back with --profile.
        RomExtractionProfile profile = RomExtractionProfiles.FindForRom(image)
            ?? new RomExtractionProfile { RomSha1 = [RomInfo.Analyze(image).Sha1] };
        string path = arguments.Option("-o") ?? OutputBeside(rom, ".json");
        RomExtractionProfiles.Save(profile, path);
        output.WriteLine($"wrote {path}");
        return 0;
    }

    private static int Import(Arguments arguments, TextWriter output)
    {
        string folder = arguments.Required(0, "FOLDER");
        // The trailing separator is trimmed first, so "music/" yields the title "music" rather
        // than an empty name.
        string title = arguments.Option("--title") ?? Path.GetFileName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar));
        using MsxAudioLibrary library = arguments.Option("--manifest") is { } manifest
            ? VgmImporter.ImportManifest(folder, manifest, title, output.WriteLine)
            : VgmImporter.Import(folder, title, !arguments.Has("--sfx"), null, output.WriteLine);
        return Save(library, arguments.Option("-o") ?? OutputBeside(folder, ".msxaudio"), output);
    }

    private static int Render(Arguments arguments, TextWriter output)
    {
        string input = arguments.Required(0, "INPUT");
        // Two loops are rendered unless --loops says otherwise.
        RenderedAudio audio = AudioExporter.Render(
            LoadSong(input, arguments.Optional(1)), AudioProfile.ByName(arguments.Option("--profile")),
            loops: (int)arguments.Number("--loops", 2));
        // Normalization runs only when --lufs is given; the meter line below then shows the
        // loudness actually reached.
        if (arguments.Option("--lufs") is not null)
        {
            audio = LoudnessNormalizer.Normalize(audio, arguments.Number("--lufs", -14));
        }

        string path = arguments.Option("-o") ?? OutputBeside(input, ".wav");
        File.WriteAllBytes(path, AudioExporter.ToWav(audio));
        output.WriteLine($"wrote {path}: {audio.Seconds:0.00} s, peak {audio.Peak:0.000}, " +
                         $"{LoudnessMeter.IntegratedLufs(audio):0.0} LUFS");
        return 0;
    }

    private static int Midi(Arguments arguments, TextWriter output)
    {
        string input = arguments.Required(0, "INPUT");
        MidiOptions options = new()
        {
            Quantize = !arguments.Has("--no-quantize"),
            ArpeggiosAsChords = !arguments.Has("--no-chords"),
        };
        // The package ID, when given, also names the MIDI song; otherwise the input's file name
        // does.
        byte[] midi = MidiExporter.Export(
            LoadSong(input, arguments.Optional(1)), arguments.Optional(1) ?? Path.GetFileNameWithoutExtension(input), options);
        string path = arguments.Option("-o") ?? OutputBeside(input, ".mid");
        File.WriteAllBytes(path, midi);
        output.WriteLine($"wrote {path} ({midi.Length} bytes)");
        return 0;
    }

    private static int Play(Arguments arguments, TextWriter output)
    {
        string package = arguments.Required(0, "PACKAGE");
        using MsxAudioLibrary library = MsxAudioLibrary.Load(package);
        using MsxAudioEngine engine = new(library, AudioProfile.ByName(arguments.Option("--profile")));
        // Only checks that at least one ID follows the package. Every ID is started on the engine
        // before any audio is rendered, so the IDs sound together.
        arguments.Required(1, "ID");
        foreach (string id in arguments.Positional.Skip(1))
        {
            MsxAudioSong entry = FindEntry(library, id);
            // Whether an entry plays as a sample or a song depends on which of the library's lists
            // holds it, not on how it was found.
            if (library.Clips.Contains(entry))
            {
                engine.PlaySample(entry.Id);
            }
            else
            {
                engine.PlaySong(entry.Id);
            }

            output.WriteLine($"playing {entry.Id} \"{entry.Name}\"");
        }

        string path = arguments.Option("-o") ?? OutputBeside(package, ".wav");
        // Renders for --seconds, 10 by default, with negative values clamped to 0.
        new AudioDevice(path, engine.SampleRate).Play(engine.Render, Math.Max(0, arguments.Number("--seconds", 10)));
        output.WriteLine($"wrote {path}");
        return 0;
    }

    private static async Task<int> Install(Arguments arguments, TextWriter output)
    {
        DownloadProgress progress = new(output);
        switch (arguments.Required(0, "openmsx or msxscope"))
        {
            case "openmsx":
                // The portable openMSX build is checked for support before anything is downloaded;
                // otherwise the user is told how to install openMSX and point at it.
                if (!OpenMsxInstaller.IsSupported)
                {
                    return Fail(output, "openMSX's portable build runs on 64-bit Windows only: install openMSX " +
                                        "(Debian's openmsx and cbios) and point at it with --openmsx");
                }

                OpenMsxRelease openMsx = await OpenMsxInstaller.GetLatestAsync();
                output.WriteLine($"installed {await OpenMsxInstaller.InstallAsync(openMsx, progress)}");
                return 0;
            case "msxscope":
                if (!MsxScopeInstaller.IsSupported)
                {
                    return Fail(output, "there is no MSXScope build for this machine");
                }

                // An MSXScope that is already present is reported by its path, and nothing is
                // downloaded.
                if (MsxScopeInstaller.Locate() is { } installed)
                {
                    output.WriteLine($"MSXScope is already installed: {installed}");
                    return 0;
                }

                MsxScopeRelease scope = await MsxScopeInstaller.GetLatestAsync();
                output.WriteLine($"installed {await MsxScopeInstaller.InstallAsync(scope, progress)}");
                return 0;
            default:
                return Fail(output, "install takes openmsx or msxscope");
        }
    }

    /// <summary>
    /// The openMSX that --openmsx names, or the one the locator finds.
    /// </summary>
    private static string FindOpenMsx(Arguments arguments)
    {
        // An explicit --openmsx that cannot be resolved is an error; the command does not fall
        // back to the locator.
        if (arguments.Option("--openmsx") is { } given)
        {
            return OpenMsxLocator.Resolve(given) ?? throw new FileNotFoundException("no openMSX there", given);
        }

        return OpenMsxLocator.Find() ?? throw new FileNotFoundException(
            "openMSX not found: install it (Debian's openmsx and cbios), set " +
            $"{OpenMsxLocator.EnvironmentVariable}, or point at it with --openmsx");
    }

    /// <summary>A .vgm file, or the song or clip ID of a package.</summary>
    private static VgmFile LoadSong(string input, string? id)
    {
        // The extension test ignores case, so ".VGM" also loads as a raw file. Any other path is
        // opened as a package and needs an ID.
        if (Path.GetExtension(input).Equals(".vgm", StringComparison.OrdinalIgnoreCase))
        {
            return VgmFile.Load(input);
        }

        using MsxAudioLibrary library = MsxAudioLibrary.Load(input);
        return library.LoadVgm(FindEntry(library, id ?? throw new ArgumentException("name the song or clip ID of the package")));
    }

    /// <summary>The entry with that textual id, or else with that original id.</summary>
    private static MsxAudioSong FindEntry(MsxAudioLibrary library, string id)
        => library.Find(id)
           ?? (int.TryParse(id, out int original) ? library.FindByOriginalId(original) : null)
           ?? throw new ArgumentException($"no song or clip '{id}' in the package");

    private static int Save(MsxAudioLibrary library, string path, TextWriter output)
    {
        // The counts are read after saving, from the same library object.
        library.Save(path);
        output.WriteLine($"wrote {path}: {library.Songs.Count} songs, {library.Clips.Count} clips");
        return 0;
    }

    /// <summary>The input's name with a new extension, in the current folder.</summary>
    private static string OutputBeside(string input, string extension)
        => Path.GetFileNameWithoutExtension(Path.TrimEndingDirectorySeparator(input)) + extension;

    /// <summary>Prints a download's progress every tenth of the way.</summary>
    private sealed class DownloadProgress(TextWriter output) : IProgress<(long Done, long Total)>
    {
        /// <summary>
        /// Starts at -1 so that the first report, at tenth 0, is always printed.
        /// </summary>
        private long _reported = -1;

        public void Report((long Done, long Total) value)
        {
            // For example, 350 of 1000 bytes is tenth 3, and a line prints only when that tenth
            // changes. With an unknown total of 0, every report lands on tenth 0, so only the
            // first one prints. Sizes are whole KB, rounded down.
            long tenth = value.Total > 0 ? value.Done * 10 / value.Total : 0;
            if (tenth != _reported)
            {
                _reported = tenth;
                output.WriteLine($"  {value.Done / 1024} of {value.Total / 1024} KB");
            }
        }
    }

    /// <summary>
    /// A command's arguments: the positional ones, the options that take a value and the flags,
    /// each checked against what the command knows.
    /// </summary>
    private sealed class Arguments
    {
        private readonly Dictionary<string, string> _options = new();
        private readonly HashSet<string> _flags = new();

        public Arguments(string[] args, string options, string flags = "")
        {
            string[] known = options.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string[] switches = flags.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Flags are checked before options, so a name listed in both would be treated as a
                // flag.
                if (switches.Contains(arg))
                {
                    _flags.Add(arg);
                }
                else if (known.Contains(arg))
                {
                    // The next argument is always taken as the value, even if it starts with '-'.
                    // A repeated option keeps its last value.
                    _options[arg] = i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{arg} needs a value");
                }
                else if (arg.StartsWith('-') && arg.Length > 1 && !double.TryParse(arg, CultureInfo.InvariantCulture, out _))
                {
                    throw new ArgumentException($"unknown option {arg}");
                }
                else
                {
                    Positional.Add(arg);
                }
            }
        }

        public List<string> Positional { get; } = [];

        /// <summary>
        /// A missing positional is null, so callers can supply a default with ??.
        /// </summary>
        public string? Optional(int index) => index < Positional.Count ? Positional[index] : null;

        public string Required(int index, string what) => Optional(index) ?? throw new ArgumentException($"missing {what}");

        public string? Option(string name) => _options.GetValueOrDefault(name);

        public bool Has(string flag) => _flags.Contains(flag);

        /// <summary>
        /// Parsed with the invariant culture, so "0.5" means a half in any locale. A value that is
        /// not a number throws FormatException naming the option.
        /// </summary>
        public double Number(string name, double fallback)
        {
            string? text = Option(name);
            return text is null ? fallback
                : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value
                : throw new FormatException($"{name} takes a number, not '{text}'");
        }

        /// <summary>
        /// Matches the enum's names, ignoring case: "konamiscc" works, "Konami SCC" does not.
        /// "auto" is accepted and gives Auto, the same as leaving the option out.
        /// </summary>
        public RomMapper Mapper()
        {
            string? name = Option("--mapper");
            string[] names = Enum.GetNames<RomMapper>();
            string? known = names.FirstOrDefault(mapper => mapper.Equals(name, StringComparison.OrdinalIgnoreCase));
            return name is null ? RomMapper.Auto
                : known is not null ? Enum.Parse<RomMapper>(known)
                : throw new ArgumentException($"unknown mapper '{name}': use {string.Join(", ", names)}");
        }
    }
}
