using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Tests;

/// <summary>Songs made here, as register writes, and packages holding them.</summary>
internal static class TestSongs
{
    /// <summary>
    /// A tune on PSG channel A: the mixer and a full volume at the start, then a note every
    /// tenth of a second, its pitch going round <paramref name="cycle"/> notes.
    /// </summary>
    public static VgmFile Tune(double seconds, int cycle = 50, string name = "tune")
    {
        List<VgmEvent> events = [new(0, VgmEventKind.Psg, 7, 0xBE, 0), new(0, VgmEventKind.Psg, 8, 15, 0)];
        for (int note = 0; note * 4410 < seconds * 44100; note++)
        {
            int period = 0x100 + note % cycle * 7;
            events.Add(new VgmEvent(note * 4410, VgmEventKind.Psg, 0, (byte)period, 0));
            events.Add(new VgmEvent(note * 4410, VgmEventKind.Psg, 1, (byte)(period >> 8), 0));
        }

        return VgmFile.FromEvents(events, (long)Math.Round(seconds * 44100), name: name);
    }

    /// <summary>
    /// A package with the song "theme" (12 s, looping from 2 s for 5 s) and the clip "blip"
    /// (original id 3), saved into <paramref name="folder"/>.
    /// </summary>
    public static string Package(string folder, string name = "game.msxaudio")
    {
        using MsxAudioLibrary library = new("Test game");
        library.AddSong("theme", "Theme", Tune(12), true, 2, 5, 1);
        library.AddClip("blip", "Blip", Tune(0.5, name: "blip"), 3);
        string path = Path.Combine(folder, name);
        library.Save(path);
        return path;
    }
}
