using System.IO.Compression;
using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.Extraction;

public sealed class RomExtractionOptions
{
    public string RomPath { get; set; } = string.Empty;
    /// <summary>openMSX is the execution backend, but not the audio authority.</summary>
    public string OpenMsxPath { get; set; } = "openmsx";
    public RomExtractionProfile Profile { get; set; } = new();
    public string WorkDirectory { get; set; } = "msxaudio-work";
    /// <summary>
    /// One hour.
    /// </summary>
    public double TimeoutSeconds { get; set; } = 3600;
    public bool CapturePsg { get; set; } = true;
    public bool CaptureScc { get; set; } = true;
}

public sealed class ExtractionResult
{
    public MsxAudioLibrary Library { get; set; } = null!;
    /// <summary>One entry per captured clip: what it is and how trustworthy it is.</summary>
    public List<SoundCaptureDiagnostic> Diagnostics { get; set; } = [];

    /// <summary>sound id -> raw VGM path (kept so the caller can dump/copy them).</summary>
    public Dictionary<int, string> VgmFiles { get; set; } = [];
}

/// <summary>How a sound capture ended and how trustworthy it is.</summary>
public sealed record SoundCaptureDiagnostic(
    int Id, string Name, int Writes, float Peak, double Seconds,
    bool Silent, bool ReachedCaptureLimit,
    string Termination = "unverified");

/// <summary>
/// Accepts both a dump file and a zip holding one: the cartridge inside the
/// archive is extracted once (to the temp folder) and reused thereafter, so
/// every ROM-taking command works on the zip path directly.
/// </summary>
public static class RomFile
{
    /// <summary>The archive's cartridge: the first entry with a ROM
    /// extension, else the first entry of a plausible MSX ROM size
    /// (16 KB to 2 MB). Null when none is found.</summary>
    public static string? FindCartridge(string zipPath)
    {
        // In archive order, a matching extension returns at once, even after a size match. Without
        // one, the result is the first entry of 16,384 to 2,097,152 bytes inclusive, not the
        // largest.
        using var archive = ZipFile.OpenRead(zipPath);
        string? plausible = null;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Skips macOS resource-fork entries and directory entries, which end in "/".
            if (entry.FullName.StartsWith("__MACOSX", StringComparison.OrdinalIgnoreCase) ||
                entry.FullName.EndsWith("/")) continue;
            string extension = Path.GetExtension(entry.FullName);
            if (Array.Exists(RomExtensions, e => e.Equals(extension, StringComparison.OrdinalIgnoreCase)))
                return entry.FullName;
            if (plausible == null)
            {
                long size = entry.Length;
                if (size >= 16 * 1024 && size <= 2 * 1024 * 1024) plausible = entry.FullName;
            }
        }
        return plausible;
    }

    /// <summary>
    /// Resolve a ROM path that may name a .zip: returns the path of the
    /// cartridge image, extracting it on first use. Atomic (temp+move):
    /// a concurrent boot can never read a half-written image.
    /// </summary>
    public static string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("empty ROM path", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("ROM not found", path);
        // Non-zip paths are returned unchanged, without inspecting their content.
        if (!Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)) return path;

        string entryName = FindCartridge(path)
            ?? throw new InvalidDataException("no .rom inside " + Path.GetFileName(path));

        var info = new FileInfo(path);
        // The cache key comes from full path, size and last-write time, so replacing or touching
        // the zip extracts again instead of reusing an old copy. Only the first 16 hex digits of
        // the SHA-1 are kept.
        string stamp = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        string key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(stamp)))[..16];
        string outDir = Path.Combine(Path.GetTempPath(), "msxaudio-rom", key);
        // Only the entry's file name is kept, so folders inside the archive are flattened.
        string outPath = Path.Combine(outDir, Path.GetFileName(entryName));
        // An empty file is treated as an interrupted extraction and replaced.
        if (File.Exists(outPath) && new FileInfo(outPath).Length > 0) return outPath;

        Directory.CreateDirectory(outDir);
        using var archive = ZipFile.OpenRead(path);
        ZipArchiveEntry entry = archive.GetEntry(entryName)
            ?? throw new InvalidDataException($"'{entryName}' disappeared from the archive");
        // Extract beside the target, then move, so outPath only ever appears complete. Each call
        // writes a temporary file of its own, and overwrite lets a racing call replace an
        // identical copy.
        string temp = outPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        entry.ExtractToFile(temp, overwrite: true);
        File.Move(temp, outPath, overwrite: true);
        return outPath;
    }

    public static bool IsArchive(string path) =>
        Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    private static readonly string[] RomExtensions = [".rom", ".mx1", ".mx2", ".ri", ".msx", ".bin"];
}

/// <summary>
/// What a .rom dump is before any of its audio is decoded: size, mapper
/// and SCC, from a mapper database by SHA-1, else by guessing.
/// </summary>
public sealed class RomInfo
{
    public int Size { get; init; }
    public string Sha1 { get; init; } = string.Empty;
    public RomMapper Mapper { get; init; }
    /// <summary>"database" when the mapper database knew the hash,
    /// otherwise "heuristic".</summary>
    public string MapperSource { get; init; } = "heuristic";
    public bool Scc { get; init; }
    public bool HasHeader { get; init; }
    public int InitAddress { get; init; }
    public int LoadBase { get; init; }

    public string Summary
    {
        get
        {
            // Sizes of 1024 and up use integer kilobytes, so 40,000 bytes shows as "39 KB".
            string size = Size >= 1024 ? $"{Size / 1024} KB" : $"{Size} B";
            string mapper = RomMapperNames.Name(Mapper) + (Scc ? " + SCC" : "");
            string header = HasHeader ? $"INIT {InitAddress:X4}" : "no AB header";
            return $"{size} · {mapper} ({MapperSource}) · {header}";
        }
    }

    public static RomInfo Analyze(string path, string? databasePath = null)
        => Analyze(File.ReadAllBytes(RomFile.Resolve(path)), databasePath);

    public static RomInfo Analyze(byte[] rom, string? databasePath = null)
    {
        ArgumentNullException.ThrowIfNull(rom);
        // Lowercase hex for the database lookup.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(rom)).ToLowerInvariant();
        RomMapper mapper = RomMapperDatabase.Lookup(hash, databasePath);
        string source = "database";
        // Auto from the database means an unknown hash. Images under 16 KB are always taken as
        // Linear.
        if (mapper == RomMapper.Auto)
        {
            mapper = rom.Length < 16 * 1024 ? RomMapper.Linear : RomMapperNames.Guess(rom);
            source = "heuristic";
        }
        // Linear page-2 ROMs load at 0x8000, everything else at 0x4000.
        int loadBase = mapper == RomMapper.Linear && Cartridge.IsPage2Rom(rom) ? 0x8000 : 0x4000;
        // Needs four bytes: "AB" plus a little-endian init address. For example, bytes 0x10, 0x40
        // give INIT 4010.
        bool header = rom.Length >= 4 && rom[0] == 'A' && rom[1] == 'B';
        return new RomInfo
        {
            Size = rom.Length,
            Sha1 = hash,
            Mapper = mapper,
            MapperSource = source,
            Scc = mapper == RomMapper.KonamiScc,
            HasHeader = header,
            InitAddress = header ? rom[2] | (rom[3] << 8) : 0,
            LoadBase = loadBase
        };
    }
}
