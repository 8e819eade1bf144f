/*
 * Checks the cartridge model against a ROM image whose bytes show which 8 KB bank a read lands in,
 * so every check is a read after a write. It covers bank writes for each mapper kind, whether the
 * SCC window is showing, and how a bank snapshot is saved and restored. It also covers where a
 * plain ROM is loaded, and how a mapper is chosen, first from the code in the image and then from
 * a software database keyed by hash.
 */
using Garmetix.MsxAudio.Extraction;

namespace Garmetix.MsxAudio.Tests;

/// <summary>Bank switching, the SCC window, and telling which mapper a ROM uses.</summary>
public sealed class CartridgeTests
{
    /// <summary>A 256 KB image whose every byte holds the number of its 8 KB bank.</summary>
    private static byte[] NumberedBanks()
    {
        // 0x40000 bytes is 32 banks of 0x2000, so `i / 0x2000` runs from 0 to 31 and always fits
        // in a byte.
        byte[] rom = new byte[0x40000];
        for (int i = 0; i < rom.Length; i++)
        {
            rom[i] = (byte)(i / 0x2000);
        }

        return rom;
    }

    /// <summary>
    /// Each row writes `bank` to `register` and reads one byte at `read`. In the Ascii16 row, bank
    /// 3 is 16 KB wide and covers 8 KB banks 6 and 7; 0xA000 is the upper half of its window, so
    /// the read gives 7. In the RType row, bank 2 starts at 8 KB bank 4. In the second Konami row,
    /// a write at 4000h leaves that window on bank 0.
    /// </summary>
    [Theory]
    [InlineData(RomMapper.Konami, 0x8000, 7, 0x8000, 7)]
    [InlineData(RomMapper.Konami, 0x4000, 9, 0x4000, 0)]
    [InlineData(RomMapper.KonamiScc, 0xB000, 12, 0xA000, 12)]
    [InlineData(RomMapper.Ascii8, 0x6800, 5, 0x6000, 5)]
    [InlineData(RomMapper.Ascii16, 0x7000, 3, 0xA000, 7)]
    [InlineData(RomMapper.RType, 0x7000, 2, 0x8000, 4)]
    public void AWriteToABankRegisterSwitchesItsWindow(RomMapper mapper, int register, int bank, int read, int expected)
    {
        Cartridge cartridge = new(NumberedBanks(), mapper, null);

        cartridge.Write((ushort)register, (byte)bank);

        Assert.Equal(expected, cartridge.Read((ushort)read));
    }

    [Fact]
    public void RTypeKeepsItsLastBankAt4000()
    {
        Cartridge cartridge = new(NumberedBanks(), RomMapper.RType, null);

        cartridge.Write(0x7000, 1);

        // The image holds 16 banks of 16 KB, and the last one, 15, starts at 8 KB bank 30. The
        // write to 7000h moves only the window at 8000h, so 4000h still reads 30.
        Assert.Equal(30, cartridge.Read(0x4000));
    }

    [Fact]
    public void TheSccAnswersOnlyWhileItsBankHoldsTheLowSixBitsAndASnapshotBringsItBack()
    {
        Cartridge scc = new(NumberedBanks(), RomMapper.KonamiScc, null);
        Cartridge plain = new(NumberedBanks(), RomMapper.Konami, null);

        // In SCC mode, bank register 9000h selects the window at 8000h. The plain Konami mapper
        // gets the same value at 8000h, so the two cartridges differ only in their mapper.
        scc.Write(0x9000, 0x3F);
        plain.Write(0x8000, 0x3F);

        Assert.True(scc.IsScc(0x9800));
        // A000h lies past the 8000h–9FFFh window, so it is not SCC even while that window shows
        // the SCC.
        Assert.False(scc.IsScc(0xA000));
        Assert.False(plain.IsScc(0x9800));
        // The snapshot holds the selected banks, so restoring it has to bring the SCC back after
        // 0x3E has switched it out.
        int[] selected = scc.Snapshot();
        scc.Write(0x9000, 0x3E);
        Assert.False(scc.IsScc(0x9800));
        scc.Restore(selected);
        Assert.True(scc.IsScc(0x9800));
    }

    [Fact]
    public void APage2RomLoadsAt8000()
    {
        byte[] rom = new byte[0x4000];
        rom[0] = (byte)'A';
        rom[1] = (byte)'B';
        rom[3] = 0x80;

        Assert.True(Cartridge.IsPage2Rom(rom));
        Assert.Equal(0x8000, new Cartridge(rom, RomMapper.Linear, null).LoadBase);
        rom[3] = 0x40;
        Assert.False(Cartridge.IsPage2Rom(rom));
    }

    [Theory]
    [InlineData(RomMapper.KonamiScc, 0x5000, 0x9000, 0xB000)]
    [InlineData(RomMapper.Ascii16, 0x7000, 0x7000, 0x7000)]
    public void AMegaRomIsTheMapperItsCodeSwitchesBanksFor(RomMapper expected, int first, int second, int third)
    {
        // A 128 KB image, with every byte zero except for the three stores written below.
        byte[] rom = new byte[0x20000];
        int at = 0;
        foreach (int address in new[] { first, second, third })
        {
            // LD (nnnn),A
            rom[at++] = 0x32;
            // The operand is little-endian, low byte first. For 0xB000 that writes 0x32, 0x00,
            // 0xB0.
            rom[at++] = (byte)address;
            rom[at++] = (byte)(address >> 8);
        }

        Assert.Equal(expected, RomMapperNames.Guess(rom));
        // The same code cut down to its first 32 KB still guesses Linear, so the guess depends on
        // the image's size as well as its code.
        Assert.Equal(RomMapper.Linear, RomMapperNames.Guess(rom[..0x8000]));
    }

    [Fact]
    public void TheDatabaseGivesTheMapperOfAKnownDump()
    {
        string database = Path.Combine(Cli.NewFolder(), "softwaredb.xml");
        File.WriteAllText(database, """
            <?xml version="1.0" encoding="utf-8"?>
            <!DOCTYPE softwaredb SYSTEM "softwaredb1.dtd">
            <softwaredb>
            <software><title>A</title><dump><megarom><type>KonamiSCC</type><hash>aa11</hash></megarom></dump></software>
            <software><title>B</title><dump><rom><hash>bb22</hash></rom></dump></software>
            <software><title>C</title><dump><megarom><type>Wizardry</type><hash>cc33</hash></megarom></dump></software>
            <software><title>D</title><dump><megarom><type>16kB</type><hash>dd44</hash></megarom></dump></software>
            </softwaredb>
            """);

        // A hash matches whatever its letter case, and `KonamiSCC` in the database maps to
        // KonamiScc.
        Assert.Equal(RomMapper.KonamiScc, RomMapperDatabase.Lookup("AA11", database));
        // A plain `rom` dump, with no megarom type, reads as Linear.
        Assert.Equal(RomMapper.Linear, RomMapperDatabase.Lookup("bb22", database));
        // A type the lookup does not know, and an unknown hash or a missing database file in the
        // lines below, all give Auto, which leaves the choice to the guess.
        Assert.Equal(RomMapper.Auto, RomMapperDatabase.Lookup("cc33", database));
        Assert.Equal(RomMapper.Auto, RomMapperDatabase.Lookup("dd44", database));
        Assert.Equal(RomMapper.Auto, RomMapperDatabase.Lookup("ee55", database));
        Assert.Equal(RomMapper.Auto, RomMapperDatabase.Lookup("aa11", database + ".missing"));
    }
}
