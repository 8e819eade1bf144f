namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// ROM banking schemes a sound driver can see.
/// </summary>
public enum RomMapper
{
    /// <summary>
    /// Detect the mapper.
    /// </summary>
    Auto,

    /// <summary>Plain ROM without bank switching.</summary>
    Linear,

    /// <summary>
    /// The Konami mapper.
    /// </summary>
    Konami,

    /// <summary>
    /// The Konami mapper with the SCC sound chip.
    /// </summary>
    KonamiScc,

    /// <summary>ASCII mapper with 8 KB banks.</summary>
    Ascii8,

    /// <summary>ASCII mapper with 16 KB banks.</summary>
    Ascii16,

    /// <summary>
    /// The R-Type mapper.
    /// </summary>
    RType
}
