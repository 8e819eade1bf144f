using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// Settings for <see cref="RomSoundScan.Run"/>. The defaults find a ROM's sounds on their own:
/// ids 1 to 64, the sound routine searched, the game's own sound calls blocked, PSG and SCC
/// captured at 60 Hz.
/// </summary>
public sealed class RomScanOptions
{
    /// <summary>The ROM to scan, or a zip holding it.</summary>
    public required string RomPath { get; init; }

    /// <summary>The bank mapper; Auto asks the mapper database, else guesses.</summary>
    public RomMapper Mapper { get; init; }

    /// <summary>The sound routine's address; 0 searches for it.</summary>
    public int SoundCallAddress { get; init; }

    /// <summary>The bank the routine lives in; -1 calls it in the banks the game left.</summary>
    public int SoundCallBank { get; init; } = -1;

    /// <summary>The register that carries the id; null tries each in turn.</summary>
    public SoundIdMode? IdMode { get; init; }

    public int FirstId { get; init; } = 1;

    public int LastId { get; init; } = 64;

    /// <summary>An id played before each one, to silence the last; 0 plays none.</summary>
    public int StopId { get; init; }

    /// <summary>Bits ORed into every id.</summary>
    public int IdMask { get; init; }

    /// <summary>RAM addresses cleared before each id, where the driver keeps its state.</summary>
    public List<int> ResetAddresses { get; init; } = [];

    /// <summary>Parks the game's own calls to the sound routine while an id plays.</summary>
    public bool BlockGameCalls { get; init; } = true;

    /// <summary>A player routine called once a frame instead of the game's interrupt hook; 0 for none.</summary>
    public int PlayerAddress { get; init; }

    /// <summary>The longest capture of one id.</summary>
    public double SecondsPerId { get; init; } = 30;

    /// <summary>An id with too few pitch writes by then is silent.</summary>
    public double FailureSeconds { get; init; } = 2;

    /// <summary>How long a sound stays quiet before its capture closes.</summary>
    public double EndSilenceSeconds { get; init; } = 1.5;

    /// <summary>The fewest pitch writes that make a sound.</summary>
    public int MinNoteWrites { get; init; } = 3;

    /// <summary>A capture that never closes needs this many pitch writes a second to be kept.</summary>
    public double MinNotesPerSecond { get; init; } = 1;

    /// <summary>How many sound-writing routines the search tries.</summary>
    public int MaxCandidates { get; init; } = 16;

    public bool CapturePsg { get; init; } = true;

    public bool CaptureScc { get; init; } = true;

    public double RefreshRate { get; init; } = 60;

    /// <summary>The most instructions a frame runs.</summary>
    public int FrameBudget { get; init; } = 200_000;
}

/// <summary>What <see cref="RomSoundScan.Run"/> found.</summary>
public sealed class RomScanResult
{
    /// <summary>The sound routine used, or 0 when none was found.</summary>
    public ushort Routine { get; init; }

    public int Bank { get; init; } = -1;

    public SoundIdMode IdMode { get; init; }

    /// <summary>Every routine that answered the search, with its score.</summary>
    public List<(ushort Address, int Score)> Candidates { get; init; } = [];

    public RomMapper Mapper { get; init; }

    public bool Scc { get; init; }

    /// <summary>One song for each id that made a sound of its own, in id order.</summary>
    public List<RomScanSong> Songs { get; init; } = [];

    /// <summary>Ids whose sound repeated an earlier one's.</summary>
    public int Duplicates { get; init; }

    /// <summary>How many ids were tried.</summary>
    public int Tried { get; init; }

    public IReadOnlyList<string> Diagnosis { get; init; } = [];
}

/// <summary>The sound one id played.</summary>
public sealed class RomScanSong
{
    public int Id { get; init; }

    public required VgmFile Vgm { get; init; }

    /// <summary>Music rather than a sound effect.</summary>
    public bool Music { get; init; }

    public int NoteWrites { get; init; }

    public bool Loop { get; init; }

    public double LoopStart { get; init; }

    public double LoopSeconds { get; init; }
}
