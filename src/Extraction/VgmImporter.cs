using System.Text.Json;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// Builds an <see cref="MsxAudioLibrary"/> from real VGM files.
///
/// Each file carries its own timeline, so a song is loaded complete and played
/// from its start with the file's own loop points.
/// </summary>
public static class VgmImporter
{
    /// <summary>
    /// Imports every .vgm file in a folder, in file-name order. <paramref name="music"/>
    /// decides whether the files become looping songs or one-shot clips.
    /// </summary>
    public static MsxAudioLibrary Import(
        string directory,
        string title,
        bool music = true,
        IReadOnlyDictionary<string, string>? names = null,
        Action<string>? log = null)
    {
        MsxAudioLibrary library = new(title);

        // Sorted case-insensitively, so songs come out in the same order however the file system
        // lists them.
        foreach (string file in Directory.GetFiles(directory, "*.vgm")
                                         .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            ImportFile(library, file, music, names, log);
        }

        return library;
    }

    /// <summary>
    /// Imports a single file. The id is the file name, and <paramref name="names"/> lets
    /// a caller supply friendlier titles keyed by that file name.
    /// </summary>
    public static MsxAudioSong ImportFile(
        MsxAudioLibrary library,
        string file,
        bool music,
        IReadOnlyDictionary<string, string>? names = null,
        Action<string>? log = null,
        string? idOverride = null,
        string? nameOverride = null)
    {
        VgmFile vgm = VgmFile.Load(file);
        // The id, not the path, is the key into names, so an idOverride also changes which title
        // is looked up. An id missing from names keeps the id as its title.
        string id = idOverride ?? Path.GetFileNameWithoutExtension(file);
        string name = nameOverride
            ?? (names != null && names.TryGetValue(id, out string? given) ? given : id);

        if (music)
        {
            // A file without a loop header may still repeat the song, so the loop is
            // looked for in the note stream instead, starting 25 seconds in.
            if (!vgm.HasLoop
                && VgmLoopFinder.Find(vgm, 25) is { } loop)
            {
                // From here on the file reports this loop as its own, so the log and AddSong below
                // treat it like a header loop.
                vgm.SetLoop(loop.start, loop.duration);
            }

            log?.Invoke(
                $"{id,-16} {vgm.TotalSeconds,7:F2}s  " +
                (vgm.HasLoop
                    ? $"loop {vgm.LoopStartSeconds:F3}s + {vgm.LoopSeconds:F3}s"
                    : "no loop"));

            // Loop start and length are passed as the file reports them, even when the loop flag
            // is false.
            return library.AddSong(
                id, name, vgm,
                vgm.HasLoop,
                vgm.LoopStartSeconds,
                vgm.LoopSeconds);
        }

        log?.Invoke($"{id,-16} {vgm.TotalSeconds,7:F2}s");
        // Clips never get a loop search, even when the file has no loop header.
        return library.AddClip(id, name, vgm);
    }

    /// <summary>
    /// Imports from a manifest that lists music and sfx entries, each with an optional
    /// id and, for music, an optional loop flag.
    /// </summary>
    public static MsxAudioLibrary ImportManifest(
        string root,
        string manifestPath,
        string title,
        Action<string>? log = null)
    {
        MsxAudioLibrary library = new(title);

        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
        JsonElement manifest = doc.RootElement;

        if (manifest.TryGetProperty("music", out JsonElement musicSongs))
        {
            foreach (JsonProperty entry in musicSongs.EnumerateObject())
            {
                string? path = Locate(root, "Music", entry.Name);
                // A listed file that cannot be found is logged and skipped, so the library holds
                // only the entries that exist.
                if (path == null)
                {
                    log?.Invoke($"{entry.Name,-16} (no Music/{entry.Name}.vgm)");
                    continue;
                }

                VgmFile vgm = VgmFile.Load(path);
                int? id = ReadInt(entry.Value, "id");
                // A missing loop property means the song loops. A present one must be a JSON
                // boolean, or GetBoolean throws.
                bool loops = !entry.Value.TryGetProperty("loop", out JsonElement l) || l.GetBoolean();

                // Only used when the song should loop and the file carries no loop header.
                if (loops && !vgm.HasLoop
                    && VgmLoopFinder.Find(vgm, 4) is { } loop)
                {
                    vgm.SetLoop(loop.start, loop.duration);
                }

                log?.Invoke(
                    $"{entry.Name,-16} id {id,-3} {vgm.TotalSeconds,7:F2}s  " +
                    (loops && vgm.HasLoop
                        ? $"loop {vgm.LoopStartSeconds:F3}s + {vgm.LoopSeconds:F3}s"
                        : "once"));

                // A song asked to loop still plays once when neither its header nor the finder
                // gives a loop.
                library.AddSong(
                    entry.Name,
                    entry.Name,
                    vgm,
                    loops && vgm.HasLoop,
                    vgm.LoopStartSeconds,
                    vgm.LoopSeconds,
                    id,
                    "music");
            }
        }

        if (manifest.TryGetProperty("sfx", out JsonElement sfxClips))
        {
            foreach (JsonProperty entry in sfxClips.EnumerateObject())
            {
                string? path = Locate(root, "Sfx", entry.Name);
                if (path == null)
                {
                    log?.Invoke($"{entry.Name,-16} (no Sfx/{entry.Name}.vgm)");
                    continue;
                }

                // Effects are never searched for a loop and are always added as clips.
                VgmFile vgm = VgmFile.Load(path);
                int? id = ReadInt(entry.Value, "id");
                log?.Invoke($"{entry.Name,-16} id {id,-3} {vgm.TotalSeconds,7:F2}s  effect");

                library.AddClip(entry.Name, entry.Name, vgm, id, "sfx");
            }
        }

        return library;
    }

    // The file may sit in a Music or Sfx subfolder of the root, or directly in the root.
    // Try the more specific location first.
    private static string? Locate(string root, string folder, string name)
    {
        // A name found in both places resolves to the subfolder copy. Neither place gives null.
        foreach (string candidate in new[]
        {
            Path.Combine(root, folder, name + ".vgm"),
            Path.Combine(root, name + ".vgm"),
        })
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// A missing id, or one that is not a 32-bit integer (a string, a fraction), reads as null
    /// rather than throwing.
    /// </summary>
    private static int? ReadInt(JsonElement element, string property)
        => element.TryGetProperty(property, out JsonElement value) && value.TryGetInt32(out int n)
            ? n : null;
}
