namespace Garmetix.MsxAudio.Mixing;

/// <summary>Audio profile: global gain + effects used by the renderer.</summary>
public sealed class AudioProfile
{
    /// <summary>
    /// None of the built-in profiles overrides this gain.
    /// </summary>
    public const float DefaultMasterGain = 1f / 27_000f;

    public string Name { get; init; } = "original";
    /// <summary>Oversampling factor over the 44.1 kHz output rate (1 = direct).</summary>
    public int Oversample { get; init; } = 4;
    public float PsgGain { get; init; } = 1f;
    public float SccGain { get; init; } = 1f;
    /// <summary>Pan per PSG channel (-1 left .. +1 right).</summary>
    public float[] PsgPan { get; init; } = new float[3];
    /// <summary>Pan per SCC channel.</summary>
    public float[] SccPan { get; init; } = new float[5];
    public float HighPassHz { get; init; } = 12f;
    public float LowPassHz { get; init; }
    public float ReverbMix { get; init; }
    public float NormalizePeak { get; init; }
    public float MasterGain { get; init; } = DefaultMasterGain;
    /// <summary>Per-channel automatic mixing.</summary>
    public bool AutoMix { get; init; }

    /// <summary>Original: faithful to the chip outputs, oversampling.</summary>
    public static AudioProfile Original => new()
    {
        Name = "original",
        Oversample = 4,
        HighPassHz = 12f,
    };

    /// <summary>Stereo: original + stereo pan.</summary>
    public static AudioProfile Stereo => new()
    {
        Name = "stereo",
        Oversample = 4,
        PsgPan = new[] { -0.3f, 0f, 0.3f },
        SccPan = new[] { -0.55f, -0.25f, 0f, 0.25f, 0.55f },
        HighPassHz = 20f,
        LowPassHz = 16_000f,
    };

    /// <summary>Remaster: everything oversampled 8x, pan, HP/LP filter, reverb, final normalization.</summary>
    public static AudioProfile Remaster => new()
    {
        Name = "remaster",
        Oversample = 8,
        PsgPan = new[] { -0.4f, 0f, 0.4f },
        SccPan = new[] { -0.7f, -0.35f, 0f, 0.35f, 0.7f },
        HighPassHz = 25f,
        LowPassHz = 17_000f,
        ReverbMix = 0.18f,
        NormalizePeak = 0.89f,
    };

    /// <summary>Auto Mix: per-channel automatic mixing, oversampled 8x.</summary>
    public static AudioProfile Auto => new()
    {
        Name = "auto",
        Oversample = 8,
        AutoMix = true,
    };

    /// <summary>
    /// This order is the cycling order used by Next.
    /// </summary>
    public static AudioProfile[] All => [Original, Stereo, Remaster, Auto];

    /// <summary>Next/previous profile (wraps around).</summary>
    public static AudioProfile Next(string name, int direction = 1)
    {
        // All builds new instances, so it is read once and the lookup and the result use the same
        // array.
        var all = All;
        int index = Array.FindIndex(all, p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        // An unknown name counts as "original", so stepping forward from it gives "stereo".
        if (index < 0) index = 0;
        // Only the sign of direction matters. Zero steps forward, and larger values still move by
        // one.
        int step = direction < 0 ? -1 : 1;
        // Adding Length keeps the modulo non-negative. For example, index 0 stepping back gives (0
        // - 1 + 4) % 4 = 3, which is "auto".
        return all[(index + step + all.Length) % all.Length];
    }

    /// <summary>Returns this same profile with another oversampling (1..16).</summary>
    public AudioProfile WithOversample(int oversample) => new()
    {
        Name = Name,
        Oversample = Math.Clamp(oversample, 1, 16),
        PsgGain = PsgGain,
        SccGain = SccGain,
        PsgPan = PsgPan,
        SccPan = SccPan,
        HighPassHz = HighPassHz,
        LowPassHz = LowPassHz,
        ReverbMix = ReverbMix,
        NormalizePeak = NormalizePeak,
        MasterGain = MasterGain,
        AutoMix = AutoMix,
    };

    /// <summary>
    /// Matching ignores case and surrounding whitespace and accepts aliases, unlike Next, which
    /// only matches Name. Null or unknown names give Original.
    /// </summary>
    public static AudioProfile ByName(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "original" => Original,
        "stereo" or "estéreo" => Stereo,
        "remaster" or "master" => Remaster,
        "automix" or "auto mix" or "auto" => Auto,
        _ => Original,
    };
}
