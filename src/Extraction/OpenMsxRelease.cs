namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// One openMSX build.
/// </summary>
/// <param name="Tag">The build's version tag.</param>
/// <param name="AssetName">The archive's file name.</param>
/// <param name="Url">Where to download it.</param>
/// <param name="Size">Its size, in bytes.</param>
/// <param name="Sha256">Its hash, when one is known.</param>
public sealed record OpenMsxRelease(
    string Tag,
    string AssetName,
    string Url,
    long Size,
    string? Sha256);
