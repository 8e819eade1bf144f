namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// A cartridge and its bank mapper, as the machine sees it in 0x4000-0xBFFF: reads go through
/// the banks selected now, and a write to a bank register switches the bank of its window.
/// </summary>
public sealed class Cartridge
{
    private readonly byte[] _rom;

    /// <summary>
    /// The bank number last written for each window, as written: Read wraps it into the image,
    /// while the SCC test needs the raw value.
    /// </summary>
    private readonly int[] _banks;

    private readonly int _windowSize;

    /// <summary>
    /// Auto is resolved with <see cref="RomMapperNames.Guess"/>; a null <paramref name="scc"/>
    /// means the cartridge has an SCC when its mapper is KonamiScc.
    /// </summary>
    public Cartridge(byte[] rom, RomMapper mapper, bool? scc)
    {
        _rom = rom ?? throw new ArgumentNullException(nameof(rom));
        Mapper = mapper == RomMapper.Auto ? RomMapperNames.Guess(rom) : mapper;
        Scc = scc ?? Mapper == RomMapper.KonamiScc;
        LoadBase = Mapper == RomMapper.Linear && IsPage2Rom(rom) ? 0x8000 : 0x4000;
        _windowSize = Mapper is RomMapper.Ascii16 or RomMapper.RType ? 0x4000 : 0x2000;
        // Each window starts on the bank of its own number; R-Type keeps 0x4000 on its last bank.
        _banks = Enumerable.Range(0, 0x8000 / _windowSize).ToArray();
        if (Mapper == RomMapper.RType)
        {
            _banks = [BankCount - 1, 0];
        }
    }

    public RomMapper Mapper { get; }

    public bool Scc { get; }

    /// <summary>Any mapper but Linear switches banks.</summary>
    public bool IsBanked => Mapper != RomMapper.Linear;

    /// <summary>The number of 8 KB banks in the image.</summary>
    public int Banks8 => _rom.Length / 0x2000;

    /// <summary>0x8000 for a Linear page-2 ROM, else 0x4000.</summary>
    public int LoadBase { get; }

    private int BankCount => Math.Max(1, _rom.Length / _windowSize);

    /// <summary>The byte at an address in 0x4000-0xBFFF; 0xFF where the image holds none.</summary>
    public byte Read(ushort address)
    {
        int offset;
        if (!IsBanked)
        {
            offset = address - LoadBase;
        }
        else
        {
            int window = (address - 0x4000) / _windowSize;
            if (window is < 0 or >= 4)
            {
                return 0xFF;
            }

            offset = _banks[window] % BankCount * _windowSize + (address & (_windowSize - 1));
        }

        return offset >= 0 && offset < _rom.Length ? _rom[offset] : (byte)0xFF;
    }

    /// <summary>A write to a bank register switches the bank of its window; the ROM itself never changes.</summary>
    public void Write(ushort address, byte value)
    {
        int window = Mapper switch
        {
            RomMapper.Konami => address switch
            {
                >= 0x6000 and < 0x8000 => 1,
                >= 0x8000 and < 0xA000 => 2,
                >= 0xA000 and < 0xC000 => 3,
                _ => -1,
            },
            RomMapper.KonamiScc => (address & 0xF800) switch
            {
                0x5000 => 0,
                0x7000 => 1,
                0x9000 => 2,
                0xB000 => 3,
                _ => -1,
            },
            RomMapper.Ascii8 => (address & 0xF800) switch
            {
                0x6000 => 0,
                0x6800 => 1,
                0x7000 => 2,
                0x7800 => 3,
                _ => -1,
            },
            RomMapper.Ascii16 => (address & 0xF800) switch
            {
                0x6000 => 0,
                0x7000 => 1,
                _ => -1,
            },
            RomMapper.RType => address is >= 0x7000 and < 0x8000 ? 1 : -1,
            _ => -1,
        };
        if (window >= 0)
        {
            _banks[window] = value;
        }
    }

    /// <summary>
    /// True for 0x9800-0x9FFF of an SCC cartridge whose 0x8000 bank register holds a value with
    /// its low six bits set: there the SCC's registers answer instead of the ROM.
    /// </summary>
    public bool IsScc(ushort address)
        => Scc && address is >= 0x9800 and < 0xA000 && (_banks[(0x8000 - 0x4000) / _windowSize] & 0x3F) == 0x3F;

    /// <summary>The current banks, for <see cref="Restore"/>.</summary>
    public int[] Snapshot() => (int[])_banks.Clone();

    public void Restore(int[] state) => Array.Copy(state, _banks, _banks.Length);

    /// <summary>Selects a bank, in the mapper's own bank size, for the window holding the address.</summary>
    public void SetBankAt(ushort address, int bank)
    {
        int window = (address - 0x4000) / _windowSize;
        if (window >= 0 && window < _banks.Length)
        {
            _banks[window] = bank;
        }
    }

    /// <summary>
    /// True for an image of at most 16 KB with an "AB" header whose INIT, or with no INIT its
    /// BASIC text pointer, lies in 0x8000-0xBFFF.
    /// </summary>
    public static bool IsPage2Rom(byte[] rom)
    {
        if (rom.Length > 0x4000 || rom.Length < 10 || rom[0] != 'A' || rom[1] != 'B')
        {
            return false;
        }

        int init = rom[2] | (rom[3] << 8);
        int entry = init != 0 ? init : rom[8] | (rom[9] << 8);
        return entry is >= 0x8000 and < 0xC000;
    }
}
