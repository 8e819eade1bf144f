/*
 * Finds, downloads and installs MSXScope builds under a per-user folder. GetLatestAsync reads
 * GitHub's latest-release JSON and picks the asset whose name matches AssetName for this OS and
 * architecture. It returns that asset's URL, size and optional sha256. InstallAsync streams the
 * asset to a ".part" file, checks it with Verify, replaces the folder named after the tag with the
 * unpacked archive, and returns the executable's path. Locate later finds an installed executable
 * by scanning that root's subfolders. All requests share one HttpClient.
 */
using System;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// One MSXScope release, as asked for.
/// </summary>
/// <param name="Tag">The release tag.</param>
/// <param name="AssetName">The archive's file name.</param>
/// <param name="Url">Where to download it.</param>
/// <param name="Size">Its size, in bytes.</param>
/// <param name="Sha256">Its hash, when the release carries one.</param>
public sealed record MsxScopeRelease(
    string Tag,
    string AssetName,
    string Url,
    long Size,
    string? Sha256);

/// <summary>
/// Finds and fetches MSXScope.
/// </summary>
public static class MsxScopeInstaller
{
    private const string LatestRelease =
        "https://api.github.com/repos/garmetix/MsxAudio/releases/latest";

    private static HttpClient CreateClient()
    {
        // With no client timeout, a long download is bounded only by the caller's cancellation
        // token.
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // GitHub's API rejects requests that carry no User-Agent header.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MsxAudio-Installer/1.0");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return http;
    }

    /// <summary>
    /// A single client is built once and reused by every request in this class.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Where the app installs MSXScope. A user folder, so no elevation is needed.
    /// </summary>
    public static string InstallRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MSXScope");

    /// <summary>
    /// False when there is no MSXScope build for this machine.
    /// </summary>
    public static bool IsSupported => AssetName is not null;

    /// <summary>
    /// The release asset for this machine.
    /// </summary>
    public static string? AssetName
    {
        get
        {
            // Only x64 and Arm64 map to a build; any other architecture yields null, which makes
            // IsSupported false.
            string? platform = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "x64",
                Architecture.Arm64 => "arm64",
                _ => null,
            };
            if (platform is null)
            {
                return null;
            }

            if (OperatingSystem.IsWindows())
            {
                return $"MSXScope-win-{platform}.zip";
            }

            if (OperatingSystem.IsLinux())
            {
                return $"MSXScope-linux-{platform}.tar.gz";
            }

            // For example, macOS on Arm64 gives "MSXScope-osx-arm64.tar.gz"; an OS that is not
            // Windows, Linux or macOS gives null.
            return OperatingSystem.IsMacOS() ? $"MSXScope-osx-{platform}.tar.gz" : null;
        }
    }

    /// <summary>
    /// The program's own file name.
    /// </summary>
    public static string ExecutableName => OperatingSystem.IsWindows()
        ? "MSXScope.exe"
        : "MSXScope";

    /// <summary>
    /// MSXScope, when it is already on this machine.
    /// </summary>
    public static string? Locate()
    {
        if (!Directory.Exists(InstallRoot))
        {
            return null;
        }

        // Folders are compared as text, not as versions, so "v9" is tried before "v10".
        foreach (string folder in Directory.GetDirectories(InstallRoot)
            .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
        {
            string? found = FindExecutable(folder);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// The newest release.
    /// </summary>
    public static async Task<MsxScopeRelease> GetLatestAsync(
        CancellationToken token = default)
    {
        using HttpResponseMessage response = await Http
            .GetAsync(LatestRelease, token)
            .ConfigureAwait(false);
        // A non-success status throws here, before any JSON is read.
        response.EnsureSuccessStatusCode();

        string json = await response.Content.ReadAsStringAsync(token)
            .ConfigureAwait(false);
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // A null tag_name falls back to "latest", but a missing property throws.
        string tag = root.GetProperty("tag_name").GetString() ?? "latest";
        // This runs after the request, so an unsupported platform is only reported once the
        // release has been fetched.
        string want = AssetName
            ?? throw new PlatformNotSupportedException(
                "no MSXScope build for this platform");

        foreach (JsonElement asset in root.GetProperty("assets").EnumerateArray())
        {
            string name = asset.GetProperty("name").GetString() ?? string.Empty;
            // The first asset whose name matches, ignoring case, is the one returned.
            if (!name.Equals(want, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string? digest = asset.TryGetProperty("digest", out JsonElement d)
                ? d.GetString()
                : null;
            // A digest "sha256:ab12…" becomes "ab12…"; any other prefix, or no digest, leaves the
            // hash null, and Verify then skips the hash check.
            string? hash = digest is not null
                && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                ? digest.Substring("sha256:".Length)
                : null;
            return new MsxScopeRelease(
                tag,
                name,
                asset.GetProperty("browser_download_url").GetString()!,
                asset.GetProperty("size").GetInt64(),
                hash);
        }

        throw new InvalidDataException($"the latest release has no {want}");
    }

    /// <summary>
    /// Downloads a release, unpacks it, and returns where the program landed.
    /// </summary>
    /// <param name="release">The release to install.</param>
    /// <param name="progress">Reported bytes done, and the total.</param>
    /// <param name="token">Cancels the download.</param>
    public static async Task<string> InstallAsync(
        MsxScopeRelease release,
        IProgress<(long Done, long Total)>? progress,
        CancellationToken token = default)
    {
        // The tag is validated first, so a bad tag throws before anything is created or
        // downloaded.
        string folder = ReleaseFolder(release.Tag);
        Directory.CreateDirectory(InstallRoot);
        // The partial file sits in the install root rather than the release folder, which is
        // deleted and recreated below.
        string part = Path.Combine(InstallRoot, release.AssetName + ".part");
        try
        {
            // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory.
            using (HttpResponseMessage response = await Http.GetAsync(
                release.Url,
                HttpCompletionOption.ResponseHeadersRead,
                token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // These streams close when the block ends, so Verify reopens a file holding every
                // written byte.
                await using Stream source = await response.Content.ReadAsStreamAsync(token)
                    .ConfigureAwait(false);
                await using FileStream target = File.Create(part);
                byte[] buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(
                          buffer.AsMemory(0, read),
                          token)
                          .ConfigureAwait(false);
                    done += read;
                    // The total comes from the release metadata, not from Content-Length, so it
                    // can be 0.
                    progress?.Report((done, release.Size));
                }
            }

            // Checking happens before the old folder is deleted, so a bad download leaves an
            // existing install of that tag untouched.
            Verify(part, release);

            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            // The file extension picks the format; anything not ending in ".zip" is treated as
            // gzip-compressed tar.
            if (release.AssetName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ZipFile.ExtractToDirectory(part, folder);
            }
            else
            {
                ExtractTarGz(part, folder);
            }

            // The archive may hold the program at its top level or in a nested folder.
            string? exe = FindExecutable(folder);
            if (exe is null)
            {
                throw new InvalidDataException(
                    "the archive has no " + ExecutableName);
            }

            // The permissions grant rwxr-xr-x, so the unpacked program can be run.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(
                    exe,
                    UnixFileMode.UserRead
                        | UnixFileMode.UserWrite
                        | UnixFileMode.UserExecute
                        | UnixFileMode.GroupRead
                        | UnixFileMode.GroupExecute
                        | UnixFileMode.OtherRead
                        | UnixFileMode.OtherExecute);
            }

            return exe;
        }
        finally
        {
            // The partial file is removed whether installation succeeds, throws or is cancelled.
            if (File.Exists(part))
            {
                File.Delete(part);
            }
        }
    }

    private static string ReleaseFolder(string tag)
    {
        // Both paths are made full so that the relative path compares them after any ".." segments
        // are resolved.
        string root = Path.GetFullPath(InstallRoot);
        string folder = Path.GetFullPath(Path.Combine(root, tag));
        string relative = Path.GetRelativePath(root, folder);
        // A tag "../x" gives a relative path starting with "..", and a tag "." gives "."; both
        // throw, since the folder would lie outside the root or be the root itself, which
        // InstallAsync would delete.
        if (relative == "."
            || relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative))
        {
            throw new InvalidDataException($"invalid release tag: {tag}");
        }

        return folder;
    }

    private static void Verify(string path, MsxScopeRelease release)
    {
        var info = new FileInfo(path);
        // A size of 0 or less skips the length check.
        if (release.Size > 0 && info.Length != release.Size)
        {
            throw new InvalidDataException(
                $"size mismatch: {info.Length} != {release.Size}");
        }

        if (string.IsNullOrWhiteSpace(release.Sha256))
        {
            return;
        }

        using FileStream stream = File.OpenRead(path);
        // ToHexString gives uppercase hex, so the comparison ignores case to match a lowercase
        // digest.
        string actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!actual.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("sha256 mismatch");
        }
    }

    private static string? FindExecutable(string root)
    {
        string direct = Path.Combine(root, ExecutableName);
        if (File.Exists(direct))
        {
            return direct;
        }

        // The first match in enumeration order is returned; a missing folder gives null.
        return Directory.Exists(root)
            ? Directory.GetFiles(root, ExecutableName, SearchOption.AllDirectories)
                .FirstOrDefault()
            : null;
    }

    private static void ExtractTarGz(string archive, string folder)
    {
        // Unlike the zip extraction, the tar one needs its folder to exist already.
        Directory.CreateDirectory(folder);
        using FileStream source = File.OpenRead(archive);
        using GZipStream gzip = new GZipStream(source, CompressionMode.Decompress);
        // Existing files are overwritten, although InstallAsync has already deleted the folder.
        TarFile.ExtractToDirectory(gzip, folder, overwriteFiles: true);
    }
}
