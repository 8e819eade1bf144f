using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Songs;

/// <summary>A song or sound carried by a package.</summary>
public sealed class MsxAudioSong
{
    /// <summary>Unique package identifier.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Path of the audio entry inside the package (VGM or WAV).</summary>
    public string Entry { get; set; } = string.Empty;

    /// <summary>True when this is background music, false for a sound effect.</summary>
    public bool Music { get; set; } = true;

    /// <summary>True when the song loops.</summary>
    public bool Loop { get; set; }

    /// <summary>Loop start in seconds (meaningful when <see cref="Loop"/> is true).</summary>
    public double LoopStart { get; set; }

    /// <summary>Loop duration in seconds (meaningful when <see cref="Loop"/> is true).</summary>
    public double LoopSeconds { get; set; }

    /// <summary>Total duration in seconds.</summary>
    public double Seconds { get; set; }

    /// <summary>Original identifier from NYAN1/id.asm, when the package comes from a port.</summary>
    public int? OriginalId { get; set; }

    /// <summary>Free-text labels used to categorise the song.</summary>
    public string[] Tags { get; set; } = Array.Empty<string>();
}

/// <summary>Manifest of an audio package (<c>manifest.json</c> inside the ZIP).</summary>
public sealed class MsxAudioManifest
{
    /// <summary>Format identifier and version.</summary>
    public string Format { get; set; } = "msxaudio/1";

    /// <summary>Package title.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Original source (NYAN1, NL2, NewWorld...).</summary>
    public string? Source { get; set; }

    /// <summary>Evidence about the package origin and the level of confidence behind it.</summary>
    public MsxAudioIdentity? Identity { get; set; }

    /// <summary>Base clock of the surviving AY chip.</summary>
    public double PsgClock { get; set; } = 1789772.5;

    /// <summary>Base clock of the surviving SCC chip.</summary>
    public double SccClock { get; set; } = 1789772.5;

    /// <summary>Music tracks.</summary>
    public List<MsxAudioSong> Songs { get; set; } = new();

    /// <summary>Sound effects.</summary>
    public List<MsxAudioSong> Clips { get; set; } = new();
}

/// <summary>
/// .msxaudio package: ZIP with <c>manifest.json</c>, <c>songs/*.vgm</c> and
/// <c>clips/*.vgm</c>. Each member is identifiable and recyclable: a song
/// does not depend on recompiling the original program.
/// </summary>
public sealed class MsxAudioLibrary : IDisposable
{
    /// <summary>
    /// Raw entry bytes keyed by their path inside the ZIP, compared case-insensitively.
    /// manifest.json is never kept here after Load, because Save always writes it from Manifest.
    /// </summary>
    private readonly Dictionary<string, byte[]> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parsed VGMs keyed by entry path. LoadVgm hands out these same instances, so a change made to
    /// one is seen by every later caller.
    /// </summary>
    private readonly Dictionary<string, VgmFile> _loaded =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null members such as Source, Identity and OriginalId are left out of the JSON. No naming
    /// policy is set, so keys keep the C# property names, and Load reads with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Creates an empty package.</summary>
    public MsxAudioLibrary(string title = "MSX audio")
    {
        Manifest = new MsxAudioManifest { Title = title };
    }

    /// <summary>Package manifest.</summary>
    public MsxAudioManifest Manifest { get; }

    /// <summary>Music tracks.</summary>
    public IReadOnlyList<MsxAudioSong> Songs => Manifest.Songs;

    /// <summary>Sound effects.</summary>
    public IReadOnlyList<MsxAudioSong> Clips => Manifest.Clips;

    /// <summary>Searches a song or a clip by identifier (case-insensitive).</summary>
    public MsxAudioSong? Find(string id)
    {
        // Songs are searched before clips, so when both lists hold the same id the song is
        // returned.
        return Manifest.Songs.Concat(Manifest.Clips)
            .FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Finds an entry by its original id (NYAN1/id.asm) instead of its textual identifier.</summary>
    public MsxAudioSong? FindByOriginalId(int originalId)
    {
        return Manifest.Songs.Concat(Manifest.Clips)
            .FirstOrDefault(s => s.OriginalId == originalId);
    }

    /// <summary>
    /// Maps <c>OriginalId → TextualId</c> for quick lookup. Each
    /// textual id is guaranteed unique in the package; the numeric one is
    /// not (several songs may share an <c>Id</c>, e.g. music decoded at
    /// two pitches).
    /// </summary>
    public (Dictionary<int, string> Songs, Dictionary<int, string> Clips) BuildOriginalIdMap()
    {
        // Songs and clips get separate maps, so the same original id may appear in both. Within
        // one list, a repeated original id keeps the last entry's textual id.
        var songs = new Dictionary<int, string>();
        var clips = new Dictionary<int, string>();
        foreach (var s in Manifest.Songs)
            if (s.OriginalId is int v) songs[v] = s.Id;
        foreach (var s in Manifest.Clips)
            if (s.OriginalId is int v) clips[v] = s.Id;
        return (songs, clips);
    }

    /// <summary>Adds a song from an already parsed VGM. When <paramref name="loop"/> is false, any point embedded in the source is discarded.</summary>
    public MsxAudioSong AddSong(
        string id,
        string name,
        VgmFile vgm,
        bool loop = true,
        double loopStart = 0,
        double loopSeconds = 0,
        int? originalId = null,
        params string[] tags)
    {
        // The entry path derives from the id: "Boss Theme" becomes songs/Boss_Theme.vgm. Ids that
        // give the same path, including ones that differ only in case, share one stored entry, and
        // the later add replaces its bytes.
        var song = new MsxAudioSong
        {
            Id = id,
            Name = name,
            Music = true,
            Loop = loop,
            LoopStart = loopStart,
            LoopSeconds = loopSeconds,
            Seconds = vgm.TotalSeconds,
            OriginalId = originalId,
            Tags = tags,
            Entry = "songs/" + Sanitize(id) + ".vgm",
        };

        // Null loop arguments make the writer drop any loop point the source carried.
        _entries[song.Entry] = VgmWriter.Write(vgm, 0, loop ? loopStart : null, loop ? loopSeconds : null);
        // The loop written may differ from the given instance's, so LoadVgm parses the bytes just
        // written, as it would after a save and reload.
        _loaded.Remove(song.Entry);
        Manifest.Songs.Add(song);
        return song;
    }

    /// <summary>Adds a sound effect from an already parsed VGM.</summary>
    public MsxAudioSong AddClip(
        string id,
        string name,
        VgmFile vgm,
        int? originalId = null,
        params string[] tags)
    {
        // A clip takes its loop from the VGM itself rather than from arguments.
        var song = new MsxAudioSong
        {
            Id = id,
            Name = name,
            Music = false,
            Loop = vgm.HasLoop,
            LoopStart = vgm.LoopStartSeconds,
            LoopSeconds = vgm.LoopSeconds,
            Seconds = vgm.TotalSeconds,
            OriginalId = originalId,
            Tags = tags,
            Entry = "clips/" + Sanitize(id) + ".vgm",
        };

        _entries[song.Entry] = VgmWriter.Write(
            vgm, 0, song.Loop ? song.LoopStart : null,
            song.Loop ? song.LoopSeconds : null);
        _loaded[song.Entry] = vgm;
        Manifest.Clips.Add(song);
        return song;
    }

    /// <summary>Removes an entry (song or clip) by its id. Returns true when it existed.</summary>
    public bool Remove(string id)
    {
        var s = Find(id);
        if (s == null) return false;
        // The entry is in only one of the lists; Remove on the other list does nothing.
        Manifest.Songs.Remove(s);
        Manifest.Clips.Remove(s);
        _entries.Remove(s.Entry);
        _loaded.Remove(s.Entry);
        return true;
    }

    /// <summary>Replaces the raw bytes of an entry already registered in the manifest.</summary>
    public void AddEntry(string entry, byte[] data)
    {
        _entries[entry] = data;
        // A VGM parsed from the old bytes is dropped, so LoadVgm reads the new ones.
        _loaded.Remove(entry);
    }

    /// <summary>Reads the raw bytes of an entry, or <c>null</c> when it does not exist.</summary>
    public byte[]? ReadEntry(string entry) => _entries.TryGetValue(entry, out var d) ? d : null;

    /// <summary>Returns the parsed VGM of a song, caching the result.</summary>
    public VgmFile LoadVgm(MsxAudioSong song)
    {
        if (_loaded.TryGetValue(song.Entry, out var vgm)) return vgm;

        if (!_entries.TryGetValue(song.Entry, out var data))
            throw new InvalidDataException($"entry '{song.Entry}' does not exist in the package");

        var parsed = VgmFile.Parse(data, song.Id);
        // A loop point inside the data wins. The manifest loop is applied only when the data has
        // none and the manifest length is positive.
        if (!parsed.HasLoop && song.Loop && song.LoopSeconds > 0)
            parsed.SetLoop(song.LoopStart, song.LoopSeconds);
        _loaded[song.Entry] = parsed;
        return parsed;
    }

    /// <summary>Saves the package to disk.</summary>
    public void Save(string path)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        string target = Path.GetFullPath(path);
        // The temporary file sits next to the target, so the move is a rename on the same volume
        // and an interrupted save leaves the previous file intact. CreateNew fails rather than
        // reuse an existing file.
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                                               FileAccess.Write, FileShare.None))
            {
                Save(stream);
                // The data reaches the disk before the rename makes it visible under the target
                // name.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // what a failed write or move left behind.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Saves the package to a stream.</summary>
    public void Save(Stream stream)
    {
        // The caller keeps ownership of the stream. Disposing the archive at the end of this
        // method writes the ZIP central directory.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        WriteEntry(archive, "manifest.json", JsonSerializer.SerializeToUtf8Bytes(Manifest, JsonOptions));
        foreach (var (name, data) in _entries)
        {
            // A manifest.json added through AddEntry is skipped, so the archive never holds two
            // and the one written is always built from Manifest.
            if (string.Equals(name, "manifest.json", StringComparison.OrdinalIgnoreCase)) continue;
            WriteEntry(archive, name, data);
        }
    }

    /// <summary>Loads a package from disk.</summary>
    public static MsxAudioLibrary Load(string path)
    {
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    /// <summary>Loads a package from a stream.</summary>
    public static MsxAudioLibrary Load(Stream stream)
    {
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var lib = new MsxAudioLibrary();
        foreach (var entry in archive.Entries)
        {
            // Directory entries carry a trailing slash and hold no data.
            if (entry.FullName.EndsWith('/')) continue;
            using var ms = new MemoryStream();
            using (var s = entry.Open()) s.CopyTo(ms);
            // Names are compared case-insensitively, so when two entries differ only in case, the
            // later one is kept.
            lib._entries[entry.FullName] = ms.ToArray();
        }

        // Without a manifest the entries are still loaded, but the library lists no songs or clips
        // and keeps the default title.
        if (lib._entries.TryGetValue("manifest.json", out var json))
        {
            var manifest = JsonSerializer.Deserialize<MsxAudioManifest>(json, JsonOptions);
            if (manifest != null)
            {
                // Manifest has no setter, so each field is copied into the existing instance.
                lib.Manifest.Format = manifest.Format;
                lib.Manifest.Title = manifest.Title;
                lib.Manifest.Source = manifest.Source;
                lib.Manifest.Identity = manifest.Identity;
                lib.Manifest.PsgClock = manifest.PsgClock;
                lib.Manifest.SccClock = manifest.SccClock;
                // A manifest with explicit null lists still yields empty, usable lists.
                lib.Manifest.Songs = manifest.Songs ?? new List<MsxAudioSong>();
                lib.Manifest.Clips = manifest.Clips ?? new List<MsxAudioSong>();
            }
        }
        // Dropping the stored manifest bytes keeps ReadEntry and Save from seeing a copy that
        // could fall out of step with Manifest.
        lib._entries.Remove("manifest.json");
        return lib;
    }

    private static void WriteEntry(ZipArchive archive, string name, byte[] data)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var s = entry.Open();
        s.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Letters, digits, '-', '.' and '_' are kept and everything else becomes '_', so '/' and '\'
    /// never reach the entry name. char.IsLetterOrDigit also accepts non-ASCII letters.
    /// </summary>
    private static string Sanitize(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
            sb.Append(char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_');
        return sb.ToString();
    }

    /// <summary>Releases the cached data.</summary>
    public void Dispose()
    {
        _entries.Clear();
        _loaded.Clear();
    }
}
