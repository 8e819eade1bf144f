using System.Xml;
using System.Xml.Linq;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>Names the mappers for logs and summaries, and guesses one from a ROM's code.</summary>
public static class RomMapperNames
{
    /// <summary>
    /// The addresses whose stores switch each mapper's banks. A tie goes to the mapper listed
    /// first, the one with the fewest such addresses, whose stores are then all explained.
    /// R-Type is left out: only its fixed last bank tells it from ASCII 16 KB, and the database
    /// knows its one cartridge.
    /// </summary>
    private static readonly (RomMapper Mapper, int[] Addresses)[] SwitchAddresses =
    [
        (RomMapper.Ascii16, [0x6000, 0x7000]),
        (RomMapper.Konami, [0x6000, 0x8000, 0xA000]),
        (RomMapper.Ascii8, [0x6000, 0x6800, 0x7000, 0x7800]),
        (RomMapper.KonamiScc, [0x5000, 0x7000, 0x9000, 0xB000]),
    ];

    public static string Name(RomMapper mapper) => mapper switch
    {
        RomMapper.Linear => "Linear",
        RomMapper.Konami => "Konami",
        RomMapper.KonamiScc => "Konami SCC",
        RomMapper.Ascii8 => "ASCII 8 KB",
        RomMapper.Ascii16 => "ASCII 16 KB",
        RomMapper.RType => "R-Type",
        _ => "Auto",
    };

    /// <summary>
    /// An image of 32 KB or less is Linear; a larger one is the mapper whose bank registers its
    /// code stores to most with <c>LD (nnnn),A</c>, and Konami when it stores to none.
    /// </summary>
    public static RomMapper Guess(byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        if (rom.Length <= 0x8000)
        {
            return RomMapper.Linear;
        }

        Dictionary<int, int> stores = new();
        for (int i = 0; i + 2 < rom.Length; i++)
        {
            if (rom[i] == 0x32)
            {
                int address = rom[i + 1] | (rom[i + 2] << 8);
                stores[address] = stores.GetValueOrDefault(address) + 1;
            }
        }

        RomMapper best = RomMapper.Konami;
        int bestCount = 0;
        foreach ((RomMapper mapper, int[] addresses) in SwitchAddresses)
        {
            int count = addresses.Sum(address => stores.GetValueOrDefault(address));
            if (count > bestCount)
            {
                (best, bestCount) = (mapper, count);
            }
        }

        return best;
    }
}

/// <summary>
/// The mapper a ROM dump is known to use, from openMSX's software database (softwaredb.xml), by
/// the dump's SHA-1.
/// </summary>
public static class RomMapperDatabase
{
    /// <summary>
    /// The mapper the database at <paramref name="databasePath"/>, or else the one that comes
    /// with the openMSX found, gives for the hash; Auto when none is found, the hash is not
    /// listed, or its type is one RomMapper cannot stand for.
    /// </summary>
    public static RomMapper Lookup(string sha1, string? databasePath)
    {
        string? path = databasePath ?? FindDatabase();
        if (path is null || !File.Exists(path))
        {
            return RomMapper.Auto;
        }

        // The database names an external DTD, which is neither needed nor fetched.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Ignore };
        using XmlReader reader = XmlReader.Create(path, settings);
        XElement? dump = XDocument.Load(reader).Descendants("hash")
            .FirstOrDefault(hash => hash.Value.Trim().Equals(sha1, StringComparison.OrdinalIgnoreCase))?.Parent;
        return dump is null ? RomMapper.Auto : FromType(dump.Element("type")?.Value.Trim());
    }

    /// <summary>
    /// softwaredb.xml in share/ beside a portable openMSX, or in ../share/openmsx/ beside an
    /// installed one.
    /// </summary>
    private static string? FindDatabase()
    {
        string? folder = Path.GetDirectoryName(OpenMsxLocator.Find() ?? string.Empty);
        if (string.IsNullOrEmpty(folder))
        {
            return null;
        }

        return new[]
        {
            Path.Combine(folder, "share", "softwaredb.xml"),
            Path.Combine(folder, "..", "share", "openmsx", "softwaredb.xml"),
        }.FirstOrDefault(File.Exists);
    }

    /// <summary>A dump with no type, or a plain ROM layout, is Linear.</summary>
    private static RomMapper FromType(string? type)
    {
        if (string.IsNullOrEmpty(type))
        {
            return RomMapper.Linear;
        }

        return type.ToUpperInvariant() switch
        {
            "KONAMI" => RomMapper.Konami,
            "KONAMISCC" => RomMapper.KonamiScc,
            "ASCII8" => RomMapper.Ascii8,
            "ASCII16" => RomMapper.Ascii16,
            "R-TYPE" => RomMapper.RType,
            "64KB" => RomMapper.Linear,
            string plain when plain.StartsWith("PAGE") || plain.StartsWith("NORMAL") || plain.StartsWith("MIRRORED")
                => RomMapper.Linear,
            _ => RomMapper.Auto,
        };
    }
}
