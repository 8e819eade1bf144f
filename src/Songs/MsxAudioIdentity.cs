namespace Garmetix.MsxAudio.Songs;

/// <summary>Identifies the game, variant and profile a package belongs to.</summary>
public sealed class MsxAudioIdentity
{
    /// <summary>
    /// Complete starts false, and the identifiers start empty rather than null.
    /// </summary>
    public bool Complete { get; set; }
    public string GameId { get; set; } = string.Empty;
    public string Variant { get; set; } = string.Empty;
    public string? RomSha1 { get; set; }
    public string? ProfileId { get; set; }
    public string? ProfileVersion { get; set; }
    public string? ExtractorVersion { get; set; }
}
