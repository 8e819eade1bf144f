using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// Fetches the portable Windows build of openMSX from its GitHub releases and unpacks it into the
/// locator's install folder.
/// </summary>
public static class OpenMsxInstaller
{
    private const string LatestRelease = "https://api.github.com/repos/openMSX/openMSX/releases/latest";

    // One client for the whole process: sockets are pooled and reused instead of each call opening its own.
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // Downloads of the whole build can outlast HttpClient's default 100-second timeout, so the
        // timeout is turned off and only the cancellation token can stop a request.
        HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
        // The GitHub API rejects requests that carry no User-Agent header.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MsxAudio-Installer/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return client;
    }

    /// <summary>The portable build only runs on 64-bit Windows; anywhere else, point at <c>--openmsx</c> instead.</summary>
    public static bool IsSupported =>
        OperatingSystem.IsWindows() && RuntimeInformation.OSArchitecture == Architecture.X64;

    public static async Task<OpenMsxRelease> GetLatestAsync(CancellationToken token = default)
    {
        using HttpResponseMessage response = await Http.GetAsync(LatestRelease, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using JsonDocument json = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        JsonElement root = json.RootElement;
        // The tag becomes the install folder's name, so a missing tag falls back to "latest".
        string tag = root.GetProperty("tag_name").GetString() ?? "latest";
        foreach (JsonElement asset in root.GetProperty("assets").EnumerateArray())
        {
            string name = asset.GetProperty("name").GetString() ?? string.Empty;
            // The name match ignores case, and the first asset whose name ends this way is the one
            // installed.
            if (!name.EndsWith("windows-vc-x64-bin.zip", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string? digest = asset.TryGetProperty("digest", out JsonElement d) ? d.GetString() : null;
            // GitHub reports "sha256:…"; anything else is treated as unverifiable rather than trusted.
            string? sha256 = digest is not null && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                ? digest[7..]
                : null;
            return new OpenMsxRelease(
                tag,
                name,
                asset.GetProperty("browser_download_url").GetString()!,
                asset.GetProperty("size").GetInt64(),
                sha256);
        }
        throw new InvalidDataException("the latest openMSX release has no portable Windows build");
    }

    /// <summary>
    /// Downloads and unpacks the release; returns the <c>openmsx.exe</c> it found. The zip is streamed
    /// straight to disk and extracted from there (nothing large is held in memory), the file must come out
    /// the size GitHub advertised, and when the release publishes its SHA-256 the download is checked
    /// against it before anything is unzipped.
    /// </summary>
    public static async Task<string> InstallAsync(
        OpenMsxRelease release, IProgress<(long Done, long Total)>? progress, CancellationToken token = default)
    {
        // Each release tag gets its own folder under the install root.
        string folder = Path.Combine(OpenMsxLocator.InstallRoot, release.Tag);
        Directory.CreateDirectory(OpenMsxLocator.InstallRoot);
        // File.Create truncates, so a leftover .part file from an interrupted run is overwritten
        // rather than appended to.
        string part = Path.Combine(OpenMsxLocator.InstallRoot, release.AssetName + ".part");
        try
        {
            // ResponseHeadersRead hands the body over as it arrives instead of buffering it.
            // Ending this block closes and flushes the file before its length is read below.
            using (HttpResponseMessage response = await Http.GetAsync(
                release.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using FileStream target = File.Create(part);
                byte[] buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    done += read;
                    // Total is the size from the release listing, not the response's
                    // Content-Length.
                    progress?.Report((done, release.Size));
                }
            }
            // The bytes actually on disk are what gets checked against the advertised size.
            long onDisk = new FileInfo(part).Length;
            if (onDisk != release.Size)
            {
                throw new InvalidDataException($"download incomplete ({onDisk} of {release.Size} bytes)");
            }
            // When the release publishes a SHA-256 digest the bytes are checked against it too, and the
            // hash is streamed from the file rather than held in memory.
            string? expected = release.Sha256;
            // Null or empty means no digest was published; only the size check then applies.
            if (!string.IsNullOrEmpty(expected))
            {
                using FileStream hashSource = File.OpenRead(part);
                // ToHexString yields uppercase hex and the published digest may be lowercase, so
                // the comparison ignores case.
                string actual = Convert.ToHexString(
                    await SHA256.HashDataAsync(hashSource, token).ConfigureAwait(false));
                if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("the download does not match the published SHA-256");
                }
            }
            // Extract beside the final folder and swap it in, so an interrupted extract never leaves a
            // half-written install that the locator would later trust as complete.
            string staging = folder + ".new";
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }
            ZipFile.ExtractToDirectory(part, staging);
            // The previous install of this tag is removed only once the new extract has fully
            // succeeded.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.Move(staging, folder);
        }
        finally
        {
            // This runs on success and on failure. A delete that fails with an IOException is
            // ignored so it cannot replace the exception already in flight.
            try { File.Delete(part); } catch (IOException) { }
        }
        return OpenMsxLocator.Resolve(folder)
            ?? throw new InvalidDataException("openmsx.exe was not found in the downloaded build");
    }
}
