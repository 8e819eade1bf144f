using System.Text.Json;

namespace Garmetix.MsxAudio;

/// <summary>Resolves the package library location and per-title folders.</summary>
public static class MsxAudioPaths
{
    /// <summary>The resolved package library folder.</summary>
    public static string Home => Root.Value;

    /// <summary>The configuration file path: beside the application when it
    /// exists there, otherwise in the user's application data.</summary>
    public static string ConfigPath
    {
        // This is evaluated on every access. A config file beside the application takes precedence
        // over the one in application data.
        get
        {
            string local = Path.Combine(AppContext.BaseDirectory, ConfigFileName);
            return File.Exists(local)
                ? local
                : Path.Combine(Environment.GetFolderPath(
                                   Environment.SpecialFolder.ApplicationData),
                               "MsxAudio", ConfigFileName);
        }
    }

    /// <summary>The folder name under the user's Music directory.</summary>
    public const string FolderName = "MSXMusic";

    /// <summary>Override for the library location, takes precedence over the
    /// user setting and the default.</summary>
    public const string EnvironmentVariable = "MSXAUDIO_HOME";

    /// <summary>File name of the optional per-user settings.</summary>
    public const string ConfigFileName = "msxaudio.json";

    /// <summary>Ensures the library folder exists, ignoring failures to
    /// create it.</summary>
    public static string EnsureHome()
    {
        // Every exception is swallowed, so the path is returned even when the folder could not be
        // created.
        try { Directory.CreateDirectory(Home); } catch (Exception) { }
        return Home;
    }

    /// <summary>Per-game folder for work files, created on demand.</summary>
    public static string ForGame(string game)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(game);
        // Game names are sanitized rather than rejected, e.g. "A:B" becomes folder "A_B".
        string folder = Path.Combine(Home, Sanitize(game));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The conventional package location under a library root.</summary>
    public static string PackagePath(string gameId, string variant,
                                     string? root = null)
    {
        // Both parts must be lowercase hyphen-separated words, which rules out separators, "..",
        // and reserved device names. "space-manbow" passes; "Space", "a--b", "-a" and "com1"
        // throw.
        ValidateIdentifier(gameId);
        ValidateIdentifier(variant);
        return Path.Combine(Path.GetFullPath(root ?? Home), gameId, variant,
                            "Audio",
                            "audio.msxaudio");
    }

    private static void ValidateIdentifier(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        if (!System.Text.RegularExpressions.Regex.IsMatch(
                value, "^[a-z0-9]+(?:-[a-z0-9]+)*$") ||
            System.Text.RegularExpressions.Regex.IsMatch(
                value, "^(con|prn|aux|nul|com[0-9]|lpt[0-9])$"))
        {
            throw new ArgumentException("Use a lowercase identifier with letters, digits and separating hyphens.", nameof(value));
        }
    }

    /// <summary>
    /// Each invalid character is replaced one-for-one with '_'. Surrounding whitespace and trailing
    /// dots are then removed, e.g. "  a/b. " becomes "a_b". '/', ':' and '\' are listed explicitly
    /// because the platform's invalid set may not include them. An empty result falls back to
    /// "games".
    /// </summary>
    internal static string Sanitize(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = new char[name.Length];
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            chars[i] = (Array.IndexOf(invalid, c) >= 0 ||
                        c is '/' or ':' or '\\') ? '_' : c;
        }
        string safe = new string(chars).Trim().TrimEnd('.');
        return safe.Length > 0 ? safe : "games";
    }

    /// <summary>
    /// The location is resolved once per process, so later changes to the environment variable or
    /// config file are not seen.
    /// </summary>
    private static readonly Lazy<string> Root = new(ResolveHome);

    private static string ResolveHome()
    {
        // Precedence is the environment variable, then the config file's musicRoot, then MSXMusic
        // under the Music folder.
        return FullPath(Resolve(
            Environment.GetEnvironmentVariable(EnvironmentVariable),
            ReadConfiguredRoot(),
            MusicFolder()));
    }

    /// <summary>
    /// MyMusic can be empty on some platforms. The fallback is "Music" under the user profile, and
    /// finally the application folder.
    /// </summary>
    private static string MusicFolder()
    {
        string music = Environment.GetFolderPath(
            Environment.SpecialFolder.MyMusic);
        if (!string.IsNullOrWhiteSpace(music)) return music;
        string profile = Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile);
        return profile.Length > 0
            ? Path.Combine(profile, "Music") : AppContext.BaseDirectory;
    }

    /// <summary>
    /// The config may contain comments and trailing commas. The first musicRoot or MusicRoot
    /// property wins. A non-string or blank value, a top level that is no object, or a read or
    /// parse failure, yields null.
    /// </summary>
    private static string? ReadConfiguredRoot()
    {
        try
        {
            string path = ConfigPath;
            if (!File.Exists(path)) return null;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip,
                                          AllowTrailingCommas = true });
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (property.NameEquals("musicRoot") || property.NameEquals("MusicRoot"))
                {
                    string? value = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() : null;
                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }
            }
        }
        catch (Exception error) when (
            error is IOException or JsonException or UnauthorizedAccessException
                or InvalidOperationException) { }
        return null;
    }

    private static string FullPath(string path)
    {
        // Quotes are stripped so a pasted "C:\x" works. A path that cannot be made absolute is
        // returned unchanged.
        try { return Path.GetFullPath(path.Trim().Trim('"')); }
        catch (Exception error) when (
            error is ArgumentException or NotSupportedException or
            System.IO.PathTooLongException) { return path; }
    }

    /// <summary>
    /// Whitespace-only values count as absent. The chosen value is trimmed and unquoted, but not
    /// made absolute.
    /// </summary>
    internal static string Resolve(string? environmentValue,
                                   string? configuredRoot,
                                   string musicFolder)
    {
        if (!string.IsNullOrWhiteSpace(environmentValue))
        {
            return environmentValue.Trim().Trim('"');
        }
        return !string.IsNullOrWhiteSpace(configuredRoot)
            ? configuredRoot.Trim().Trim('"')
            : Path.Combine(musicFolder ?? "Music", FolderName);
    }
}
