using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.Extraction;

public sealed class KeyStep
{
    public double At { get; set; }
    public int Row { get; set; }
    public int Mask { get; set; }
    public string? Type { get; set; }
    public double Duration { get; set; } = 0.12;
    public double TypeDelay { get; set; } = 0.6;
}

/// <summary>
/// Per-title knowledge: where the title loop reads the sound/music ID,
/// how people reach the sound test, and a curated label table.
/// </summary>
public sealed class RomExtractionProfile
{
    /// <summary>
    /// IsCurrentPackage compares these four identity strings exactly, so changing any of them makes
    /// existing packages stale.
    /// </summary>
    public string? GameId { get; set; }
    public string? Variant { get; set; }
    public string? ProfileId { get; set; }
    public string? ProfileVersion { get; set; }
    public string Name { get; set; } = "MSX";
    /// <summary>Complete acceptable dump set.</summary>
    public List<string> RomSha1 { get; set; } = [];

    /// <summary>Emulated machine configuration (a C-BIOS machine by default).</summary>
    public string Machine { get; set; } = "C-BIOS_MSX2_JP";
    public double RefreshRate { get; set; } = 60.0;

    public int InitializeAddress { get; set; }
    /// <summary>Register carrying the ID ("A"/"C").</summary>
    public string IdRegister { get; set; } = "A";
    public List<int> Ids { get; set; } = [];
    public int StopId { get; set; } = 1;
    /// <summary>Curated display name per sound ID.</summary>
    public Dictionary<int, string> Names { get; set; } = [];
    public Dictionary<int, string> NameSources { get; set; } = [];
    public bool PartialExtraction { get; set; }
    public DriverObservationOptions? DriverObservation { get; set; }
    /// <summary>Captured segment per ID, in seconds.</summary>
    public double SecondsPerId { get; set; } = 12.0;

    /// <summary>Seconds from boot to the first sound-ID call.</summary>
    public double FirstCaptureAt { get; set; } = 23.0;

    /// <summary>Cartridge bank containing <see cref="SoundCallAddress"/>;
    /// -1 when none.</summary>
    public int SoundCallBank { get; set; } = -1;
    public int SoundCallAddress { get; set; } = 0x432e;
    public List<KeyStep> Navigation { get; set; } = [];
    public List<int> MusicIds { get; set; } = [];
    public double SecondsPerSong { get; set; } = 120.0;

    /// <summary>Optional curated per-song lengths, overriding the uniform
    /// <see cref="SecondsPerSong"/> for listed ids.</summary>
    public Dictionary<int, double> SecondsById { get; set; } = [];

    public string? RomType { get; set; }

    public Dictionary<int, int> DriverBanks { get; set; } = [];

    /// <summary>MSX slot of an external SCC; -1 for none.</summary>
    public int ExternalSccSlot { get; set; } = -1;

    /// <summary>Game-owned images that the original driver expects to
    /// be present before its data/work RAM is initialized.</summary>
    public List<RomMemoryCopy> MemoryCopies { get; set; } = [];
    public bool BootCartridge { get; set; } = true;
    public int PlayerAddress { get; set; }
    public int IdMask { get; set; }
    public List<int> ResetAddresses { get; set; } = [];
    public bool BlockGameSoundCalls { get; set; } = true;

    public List<int> OneShotMusicIds { get; set; } = [];

    public int StopSettleFrames { get; set; } = 3;

    /// <summary>IDs a current package must contain.</summary>
    public List<int> RequiredIds { get; set; } = [];

    /// <summary>IDs a current package must contain with a valid loop.</summary>
    public List<int> RequiredLoopIds { get; set; } = [];
}

/// <summary>
/// Profiles are embedded resources named with the "MsxAudio.Profiles." prefix. Every lookup
/// deserializes all of them again, scanning in ordinal name order.
/// </summary>
public static class RomExtractionProfiles
{
    /// <summary>
    /// Writes indented JSON and omits null properties. Load reads property names
    /// case-insensitively, so saved profiles round-trip.
    /// </summary>
    public static void Save(RomExtractionProfile profile, string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(profile, Options));

    /// <summary>
    /// A JSON literal null becomes InvalidDataException. Malformed JSON throws JsonException.
    /// </summary>
    public static RomExtractionProfile Load(string path) =>
        JsonSerializer.Deserialize<RomExtractionProfile>(File.ReadAllText(path), Options)
        ?? throw new InvalidDataException("invalid profile: " + path);

    /// <summary>
    /// Among profiles for the same game and variant, the one listing the most accepted dumps wins.
    /// The sort is stable, so ties go to the earliest resource name. Returns null when none match.
    /// </summary>
    public static RomExtractionProfile? FindByGameVariant(string gameId, string variant)
        => FindAllByGameVariant(gameId, variant)
            .OrderByDescending(profile => profile.RomSha1.Count).FirstOrDefault();

    public static IReadOnlyList<RomExtractionProfile> FindAllByGameVariant(
        string gameId, string variant)
    {
        var matches = new List<RomExtractionProfile>();
        Assembly assembly = typeof(RomExtractionProfiles).Assembly;
        // Ordinal ordering makes scan order, tie-breaks and first match independent of culture and
        // of how the resources are enumerated.
        foreach (string name in assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("MsxAudio.Profiles.", StringComparison.Ordinal))
            .OrderBy(n => n, StringComparer.Ordinal))
        {
            using Stream stream = assembly.GetManifestResourceStream(name)!;
            RomExtractionProfile? profile = JsonSerializer.Deserialize<RomExtractionProfile>(
                stream, Options);
            // Game and variant must match exactly, ordinal and case-sensitive.
            if (profile?.GameId == gameId &&
                profile.Variant == variant) matches.Add(profile);
        }
        return matches;
    }

    public static RomExtractionProfile? FindForRom(byte[] rom)
    {
        // Convert.ToHexString yields uppercase. The case-insensitive comparison lets profiles list
        // hashes in either case.
        string hash = Convert.ToHexString(SHA1.HashData(rom));
        Assembly assembly = typeof(RomExtractionProfiles).Assembly;
        foreach (string name in assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("MsxAudio.Profiles.", StringComparison.Ordinal))
            .OrderBy(n => n, StringComparer.Ordinal))
        {
            using Stream stream = assembly.GetManifestResourceStream(name)!;
            RomExtractionProfile? profile =
                JsonSerializer.Deserialize<RomExtractionProfile>(stream, Options);
            // The first profile in name order that lists the hash wins, even if a later one lists
            // it too.
            if (profile != null && profile.RomSha1.Any(h =>
                h.Equals(hash, StringComparison.OrdinalIgnoreCase))) return profile;
        }
        return null;
    }

    /// <summary>A package is current when it holds every required ID (and
    /// required loop) and its identity matches the profile exactly.</summary>
    public static bool IsCurrentPackage(string path, RomExtractionProfile profile,
        string? expectedRomSha1 = null)
    {
        // Unreadable or malformed packages count as "not current" instead of throwing. Other
        // exception types still propagate.
        try
        {
            MsxAudioManifest manifest = AudioCatalog.ReadManifest(path);
            MsxAudioIdentity? identity = manifest.Identity;
            MsxAudioSong[] sounds = manifest.Songs.Concat(manifest.Clips).ToArray();
            // Songs and clips are searched together. A required loop must be non-empty and end
            // within the sound: start 2.0 + 10.0 ≤ 12.0 passes, a length of 10.5 does not.
            if (profile.RequiredIds.Any(id => !sounds.Any(s => s.OriginalId == id)) ||
                profile.RequiredLoopIds.Any(id => !sounds.Any(s => s.OriginalId == id &&
                    s.Loop && s.LoopSeconds > 0 &&
                    s.LoopStart + s.LoopSeconds <= s.Seconds)))
                return false;
            // A null ProfileId or ProfileVersion equals null on the other side. The package hash
            // must be in the profile's set and, when one is given, match expectedRomSha1 too.
            return identity != null
                && identity.Complete
                && identity.GameId == profile.GameId
                && identity.Variant == profile.Variant
                && identity.ProfileId == profile.ProfileId
                && identity.ProfileVersion == profile.ProfileVersion
                && profile.RomSha1.Any(h => h.Equals(identity.RomSha1,
                    StringComparison.OrdinalIgnoreCase))
                && (expectedRomSha1 == null ||
                    expectedRomSha1.Equals(identity.RomSha1, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or JsonException) { return false; }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}

/// <summary>An exact contiguous machine-state image copied before driver setup.</summary>
public sealed class RomMemoryCopy
{
    public int RomOffset { get; set; }
    public int Address { get; set; }
    public int Length { get; set; }
}
