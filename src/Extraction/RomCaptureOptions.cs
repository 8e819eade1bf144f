using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// Settings for one capture.
/// </summary>
public sealed class RomCaptureOptions
{
    /// <summary>The ROM to capture.</summary>
    public required string RomPath { get; init; }

    /// <summary>The bank mapper the game uses.</summary>
    public RomMapper Mapper { get; init; }

    /// <summary>Whether the capture starts playback on its own.</summary>
    public bool AutoPlay { get; init; }

    /// <summary>Seconds of audio to record.</summary>
    public double Seconds { get; init; } = 20;

    /// <summary>Joystick button presses, so attract loops and menus get past their own screens.</summary>
    public List<KeyPress> Keys { get; } = new();

    /// <summary>The most frames the capture runs.</summary>
    public int FrameBudget { get; init; } = 200_000;

    /// <summary>Whether to capture PSG register writes.</summary>
    public bool CapturePsg { get; init; } = true;

    /// <summary>Whether to capture SCC register writes.</summary>
    public bool CaptureScc { get; init; } = true;

    /// <summary>Frames per second in the written file.</summary>
    public double RefreshRate { get; init; } = 60.0;
}

/// <summary>Result of one capture.</summary>
public sealed class RomCaptureResult
{
    /// <summary>The recorded register stream.</summary>
    public required VgmFile Vgm { get; init; }

    /// <summary>The mapper that was actually used.</summary>
    public RomMapper Mapper { get; init; }

    /// <summary>Whether any SCC waveform RAM was written during the capture.</summary>
    public bool Scc { get; init; }

    /// <summary>Whether the ROM's own per-frame call was reached; if not, the entry vectors were captured instead.</summary>
    public bool Hooked { get; init; }

    /// <summary>The address that was found to carry the per-frame call.</summary>
    public ushort Hook { get; init; }

    /// <summary>The loop points that were seen, or null when no loop appeared.</summary>
    public (double First, double Second)? Loop { get; init; }

    /// <summary>How many writes to a note register on an audible channel the capture saw.</summary>
    public int NoteWrites { get; init; }

    /// <summary>Whether any write referenced the FM (MSX-MUSIC / OPLL) chip.</summary>
    public bool UsesFm { get; init; }

    /// <summary>Whether any write referenced the Y8950.</summary>
    public bool UsesY8950 { get; init; }

    /// <summary>Whether any write referenced the SCC+ mode or bank registers.</summary>
    public bool UsesSccPlus { get; init; }

    /// <summary>Human-readable problems (no hook, no PSG note writes...).</summary>
    public IReadOnlyList<string> Diagnosis { get; init; } = Array.Empty<string>();

    /// <summary>Frames per second of the recording.</summary>
    public double RefreshRate { get; init; } = 60.0;
}
