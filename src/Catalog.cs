/*
 * Finds MsxAudio packages (`.msxaudio` zip archives) under a folder tree and reads the
 * `manifest.json` inside each one. `Scan` walks the folders depth-first using its own stack and
 * calls `ReadManifest` on each matching file. Expected read and parse failures become
 * `AudioCatalogIssue` entries, so one bad package or unreadable folder does not stop the scan.
 * `ReadManifest` limits the manifest's size, deserializes it without regard to property-name case,
 * and rejects any format other than `msxaudio/1`.
 */
using System.IO.Compression;
using System.Text.Json;
using Garmetix.MsxAudio.Songs;

namespace Garmetix.MsxAudio;

/// <summary>One readable MsxAudio package and its manifest.</summary>
public sealed record AudioCatalogPackage(string Path, MsxAudioManifest Manifest);

/// <summary>A skipped root or package and the reason why.</summary>
public sealed record AudioCatalogIssue(string Path, string Message);

/// <summary>Result of scanning a package library.</summary>
public sealed record AudioCatalogResult(IReadOnlyList<AudioCatalogPackage> Packages,
                                        IReadOnlyList<AudioCatalogIssue> Issues);

/// <summary>Reads package manifests and scans package libraries.</summary>
public static class AudioCatalog
{
    /// <summary>Reads and validates one package manifest.</summary>
    public static MsxAudioManifest ReadManifest(string path)
    {
        using FileStream file = new(path, FileMode.Open, FileAccess.Read,
                                    FileShare.ReadWrite | FileShare.Delete);
        using ZipArchive zip = new(file, ZipArchiveMode.Read);
        ZipArchiveEntry entry = zip.GetEntry("manifest.json") ??
            throw new InvalidDataException("Package has no manifest.");
        // `Length` is the entry's uncompressed size, so an oversized manifest (over 4 MiB) is
        // rejected before anything is decompressed.
        if (entry.Length > 4 * 1024 * 1024)
        {
            throw new InvalidDataException("Package manifest is too large.");
        }
        using Stream stream = entry.Open();
        // A JSON `null` literal deserializes to null and is reported as empty; malformed JSON
        // throws `JsonException`, which `Scan` records as an issue.
        MsxAudioManifest manifest = JsonSerializer.Deserialize<MsxAudioManifest>(
            stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
            throw new InvalidDataException("Package manifest is empty.");
        // Null `Songs` or `Clips` are rejected so callers can enumerate both without null checks.
        if (manifest.Format != "msxaudio/1" ||
            manifest.Songs is null || manifest.Clips is null)
        {
            throw new InvalidDataException("Unsupported or malformed package manifest.");
        }
        return manifest;
    }
    /// <summary>Recursively scans a root, reporting unreadable packages and
    /// folders with their paths and skipping hidden, build and reparse-point
    /// folders.</summary>
    public static AudioCatalogResult Scan(string root, CancellationToken token = default)
    {
        List<AudioCatalogPackage> packages = [];
        List<AudioCatalogIssue> issues = [];
        // Cancellation throws `OperationCanceledException` out of `Scan`; it is never recorded as
        // an issue.
        token.ThrowIfCancellationRequested();
        if (!Directory.Exists(root))
        {
            // A missing root returns an empty package list with one issue instead of throwing.
            return new(packages, [new(root, "Library folder not found.")]);
        }
        Stack<string> directories = new();
        // Later file and folder paths are built from this one, so every path that is reported is
        // absolute.
        directories.Push(Path.GetFullPath(root));
        while (directories.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            string directory = directories.Pop();
            // One try covers listing both files and subfolders of this folder, so a failure while
            // listing drops the rest of this folder but the stack keeps going. The failure is
            // recorded against this folder.
            try
            {
                foreach (string file in Directory.EnumerateFiles(directory))
                {
                    token.ThrowIfCancellationRequested();
                    // The extension test ignores case, so `.MSXAUDIO` also matches.
                    if (!string.Equals(Path.GetExtension(file),
                                       ".msxaudio",
                                       StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        // Only the four listed exception types become issues; any other exception
                        // propagates out of `Scan`.
                        packages.Add(new(file, ReadManifest(file)));
                    }
                    catch (Exception error) when (
                        error is IOException or InvalidDataException or
                        UnauthorizedAccessException or JsonException)
                    {
                        issues.Add(new(file, error.Message));
                    }
                }
                foreach (string child in Directory.EnumerateDirectories(directory))
                {
                    token.ThrowIfCancellationRequested();
                    string name = Path.GetFileName(child);
                    // Names starting with `.` count as hidden, and excluded names match without
                    // regard to case at any depth. Reparse points are skipped, so linked folders
                    // are never walked, and a link back to an ancestor cannot repeat the scan.
                    if (name.StartsWith('.') ||
                        (ScanExclusions.AsSpan().Contains(
                            name, StringComparer.OrdinalIgnoreCase)) ||
                        (File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                    directories.Push(child);
                }
            }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException)
            {
                issues.Add(new(directory, error.Message));
            }
        }
        // An ordinal sort by path makes the package order independent of enumeration order; issues
        // stay in discovery order.
        packages.Sort((left, right) => StringComparer.Ordinal.Compare(
            left.Path, right.Path));
        return new(packages, issues);
    }
    private static readonly string[] ScanExclusions = [
        "bin", "obj", "export", "node_modules"];
}
