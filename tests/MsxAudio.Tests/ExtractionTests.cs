/*
 * Runs the built-in machine on small ROMs built in each test, so a capture result can be checked
 * against the writes the code is known to make. Other tests check the rules extraction depends on:
 * parsing key scripts, deciding whether a saved package is current, and scanning a folder of
 * packages. The catalog test also checks which files the scan skips and what problem it reports
 * for each.
 */
using System.IO.Compression;
using Garmetix.MsxAudio.Extraction;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Tests;

/// <summary>The rules the capture and extraction jobs rest on, and the library's catalog.</summary>
public sealed class ExtractionTests
{
    private readonly string _folder = Cli.NewFolder();

    [Fact]
    public void TheBuiltInMachineCapturesTheSccOfAKonamiSccCartridge()
    {
        // A 128 KB image. Header, init code and hook are copied in at offsets 0, 0x10 and 0x30,
        // and every other byte stays zero.
        byte[] rom = new byte[0x20000];
        byte[] header = [(byte)'A', (byte)'B', 0x10, 0x40];
        byte[] init =
        [
            0x3E, 0xC3, 0x32, 0x9F, 0xFD, 0x21, 0x30, 0x40, 0x22, 0xA0, 0xFD, // hook: JP 4030h
            0xFB, 0x76, 0x18, 0xFD,                                           // EI; HALT loop
        ];
        byte[] hook =
        [
            0x3E, 0x3F, 0x32, 0x00, 0x90,                  // SCC bank at 8000h
            0x3A, 0x00, 0xE0, 0x3C, 0x32, 0x00, 0xE0,      // count the frames in E000h
            0x32, 0x80, 0x98,                              // channel 1 frequency = count
            0x3E, 0x0F, 0x32, 0x8A, 0x98,                  // channel 1 volume = 15
            0x3E, 0x01, 0x32, 0x8F, 0x98, 0xC9,            // key channel 1 on; RET
        ];
        header.CopyTo(rom, 0);
        init.CopyTo(rom, 0x10);
        hook.CopyTo(rom, 0x30);
        string path = Path.Combine(_folder, "scc.rom");
        File.WriteAllBytes(path, rom);

        // One second of capture; the 120 note writes expected below are two writes in each of 60
        // frames.
        RomCaptureResult result = RomCapture.Run(new RomCaptureOptions { RomPath = path, Seconds = 1 });

        Assert.Equal((RomMapper.KonamiScc, true), (result.Mapper, result.Scc));
        // A frequency and a key write each frame.
        Assert.Equal(120, result.NoteWrites);
        VgmEvent[] scc = result.Vgm.Events.Where(e => e.Kind == VgmEventKind.Scc).ToArray();
        // 60 of the SCC events, one for each frame in the second captured, must match these
        // parameters.
        Assert.Equal(60, scc.Count(e => e.P0 == 1 && e.P1 == 0));
        Assert.Contains(scc, e => (e.P0, e.P1, e.P2) == (2, 0, 15));
        Assert.Contains(scc, e => (e.P0, e.P1, e.P2) == (3, 0, 1));
    }

    [Fact]
    public void TheBuiltInBiosGivesEachSpriteFourAttributeBytes()
    {
        byte[] rom = new byte[0x4000];
        byte[] code =
        [
            (byte)'A', (byte)'B', 0x04, 0x40,
            0x3E, 0xC3, 0x32, 0x9F, 0xFD, 0x21, 0x13, 0x40, 0x22, 0xA0, 0xFD, // hook: JP 4013h
            0xFB, 0x76, 0x18, 0xFD,                                           // EI; HALT loop
            0x3E, 0x01, 0xCD, 0x87, 0x00,                                     // LD A,1; CALL CALATR
            0x3E, 0x00, 0xD3, 0xA0, 0x7D, 0xD3, 0xA1, 0xC9,                   // PSG register 0 = L; RET
        ];
        // The code starts at offset 0, so the "AB" header and the INIT address come first in the
        // image.
        code.CopyTo(rom, 0);
        string path = Path.Combine(_folder, "sprites.rom");
        File.WriteAllBytes(path, rom);

        RomCaptureResult result = RomCapture.Run(new RomCaptureOptions { RomPath = path, Seconds = 1 });

        // Sprite 1's attributes follow sprite 0's four bytes, at the start of the table.
        Assert.Contains(result.Vgm.Events, e => e is { Kind: VgmEventKind.Psg, P0: 0, P1: 4 });
    }

    [Fact]
    public void KeyScriptsTakeNamesAndMatrixKeysAndDropTheRest()
    {
        List<KeyPress> presses = KeyPress.ParseScript("START@37, ,UP@40.5,junk,8:0@2,LEFT@x");

        // The blank entry, "junk" and "LEFT@x", which has no valid time, are all dropped. The
        // presses keep the order they are written in, not time order, so the one at 2 comes last.
        // The matrix form "8:0" gives 8 and 0 directly.
        Assert.Equal([new KeyPress(37, 15, 4), new KeyPress(40.5, 15, 0), new KeyPress(2, 8, 0)], presses);
    }

    [Fact]
    public void APackageIsCurrentOnlyWhenItsIdentityIsCompleteAndItHoldsTheRequiredLoops()
    {
        byte[] rom = TestCartridge.Build();
        RomExtractionProfile profile = new()
        {
            GameId = "tune",
            Variant = "test",
            RomSha1 = [RomInfo.Analyze(rom).Sha1],
            RequiredIds = [1],
            RequiredLoopIds = [1],
        };
        // Writes a package whose identity comes from `from`, with one theme whose loop flag is
        // `loop`, to a new file name for each call.
        string Save(RomExtractionProfile from, bool loop)
        {
            using MsxAudioLibrary library = new();
            library.Manifest.Identity = ExtractionIdentity.Create(from, rom);
            library.AddSong("theme", "Theme", TestSongs.Tune(12), loop, 2, 5, 1);
            string path = Path.Combine(_folder, $"{Guid.NewGuid():N}.msxaudio");
            library.Save(path);
            return path;
        }

        // The profile needs a loop for id 1, and this package has no loop, so it is not current.
        Assert.False(RomExtractionProfiles.IsCurrentPackage(Save(profile, false), profile));
        // A partial extraction's identity is not complete, so even a package that has the loop is
        // not current.
        profile.PartialExtraction = true;
        Assert.False(RomExtractionProfiles.IsCurrentPackage(Save(profile, true), profile));
        Assert.False(RomExtractionProfiles.IsCurrentPackage(Path.Combine(_folder, "missing.msxaudio"), profile));
    }

    [Fact]
    public void TheCatalogSkipsUnreadablePackagesAndHiddenOrBuildFolders()
    {
        TestSongs.Package(_folder);
        TestSongs.Package(Directory.CreateDirectory(Path.Combine(_folder, "nested")).FullName);
        TestSongs.Package(Directory.CreateDirectory(Path.Combine(_folder, ".hidden")).FullName);
        TestSongs.Package(Directory.CreateDirectory(Path.Combine(_folder, "bin")).FullName);
        // A package marked with a different format string must be reported as unsupported, not
        // loaded.
        using (MsxAudioLibrary newer = new())
        {
            newer.Manifest.Format = "msxaudio/2";
            newer.Save(Path.Combine(_folder, "newer.msxaudio"));
        }

        // A zip with no entries has no manifest to read.
        ZipFile.Open(Path.Combine(_folder, "empty.msxaudio"), ZipArchiveMode.Create).Dispose();

        AudioCatalogResult result = AudioCatalog.Scan(_folder);

        // Only the packages in the root and in "nested" count, so folders named ".hidden" and
        // "bin" are not entered.
        Assert.Equal([Path.Combine(_folder, "game.msxaudio"), Path.Combine(_folder, "nested", "game.msxaudio")],
                     result.Packages.Select(p => p.Path));
        Assert.Equal(
            [("empty.msxaudio", "Package has no manifest."), ("newer.msxaudio", "Unsupported or malformed package manifest.")],
            result.Issues.Select(i => (Path.GetFileName(i.Path), i.Message)).Order());
        // A folder that does not exist gives one issue and no packages.
        Assert.Equal("Library folder not found.", Assert.Single(AudioCatalog.Scan(Path.Combine(_folder, "none")).Issues).Message);
    }
}
