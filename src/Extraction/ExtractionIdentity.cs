using System.Security.Cryptography;
using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>The identity an extracted package carries, which IsCurrentPackage checks later.</summary>
public static class ExtractionIdentity
{
    /// <summary>
    /// The profile's game, variant and version with the ROM's SHA-1; Complete only when the
    /// profile is not a partial extraction and lists that SHA-1.
    /// </summary>
    public static MsxAudioIdentity Create(RomExtractionProfile profile, byte[] rom)
    {
        string sha1 = Convert.ToHexString(SHA1.HashData(rom)).ToLowerInvariant();
        return new MsxAudioIdentity
        {
            Complete = !profile.PartialExtraction
                && profile.RomSha1.Any(hash => hash.Equals(sha1, StringComparison.OrdinalIgnoreCase)),
            GameId = profile.GameId ?? string.Empty,
            Variant = profile.Variant ?? string.Empty,
            RomSha1 = sha1,
            ProfileId = profile.ProfileId,
            ProfileVersion = profile.ProfileVersion,
        };
    }
}

/// <summary>How a profile's extraction watches the sound driver; profiles may carry it, and nothing reads it yet.</summary>
public sealed class DriverObservationOptions
{
}
