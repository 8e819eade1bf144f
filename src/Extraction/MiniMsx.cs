/*
 * Runs MSX cartridge code on a Z80 core with a minimal machine around it and records PSG and SCC
 * register writes as VGM events stamped in 44.1 kHz samples. Every memory and port access from the
 * core goes through MachineMemory and MachinePorts back into slot decoding and the VDP, PSG and
 * PPI handlers, and Step intercepts a set of BIOS entry points and emulates them in C#. Boot runs
 * the header INIT and the FEDA hook on the main processor. Each Frame then bumps the jiffy
 * counter, refreshes the keyboard work area, runs the interrupt hook on a second processor with
 * its own stack, and resumes the main loop for up to one frame of T-states. Event times are
 * _sample plus the T-states elapsed since _tStatesAtBase, so Frame, Advance and ResetCapture keep
 * those two fields in step before BuildVgm turns the list into a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Konamiman.Z80dotNet;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// A Z80 + minimal MSX machine to run the cartridge code deterministically:
/// ROM through the cartridge mapper, PSG (AY-3-8910) intercepted on ports 0xA0/0xA1
/// and the SCC sound registers captured.
/// </summary>
public sealed class MiniMsx
{
    // PSG clock of an MSX1 read through VGM.
    public const double PsgClock = 1_789_772.5;
    /// <summary>
    /// Z80 T-states per second. Stamp divides by it to turn elapsed T-states into samples, and
    /// Frame divides it by the refresh rate to get the main loop's cycle budget, for example
    /// 3,579,545 / 60 ≈ 59,659 T-states.
    /// </summary>
    private const double CpuClock = 3_579_545;
    private const int SampleRate = 44100;
    /// <summary>
    /// Wraps any VRAM address into the 128 KB Vram array.
    /// </summary>
    public const int VramMask = 0x1FFFF;

    // Return address pushed before a hook runs; reaching it means the hook is done.
    private const ushort HookSentinel = 2;

    private readonly byte[] _rom;
    /// <summary>
    /// Last byte written to 0x9000-0x97FF of external slot 2. SCC register writes there are
    /// captured only while its low six bits are all set.
    /// </summary>
    private byte _externalSccBank;
    private readonly Cartridge _cartridge;
    /// <summary>
    /// Sample position at the start of the current frame. Stamp adds the offset within the frame to
    /// it.
    /// </summary>
    private int _sample;
    /// <summary>
    /// Total T-states run by both processors. _tStatesAtBase holds its value at the start of the
    /// current frame, which is where Stamp measures from.
    /// </summary>
    private long _tStates;
    private long _tStatesAtBase;
    /// <summary>
    /// PSG register selected through port 0xA0 and used by later accesses to ports 0xA1 and 0xA2.
    /// </summary>
    private byte _psgLatch;
    /// <summary>
    /// Frame sets bit 7 (the interrupt flag), and ReadVdpStatus clears it after the first read.
    /// </summary>
    private byte _vdpStatus;
    /// <summary>
    /// Consecutive status reads with bit 7 clear. Three of them end the main processor's slice.
    /// </summary>
    private int _emptyStatusReads;
    /// <summary>
    /// Primary slot register, two bits per 16K page with page 0 in the low bits. SlotOf decodes it
    /// on every memory access.
    /// </summary>
    private byte _slotRegister;
    /// <summary>
    /// Whether Frame resumes the main processor after the hooks. Run clears it when the main code
    /// returns to the fake address 1 or to the sentinel.
    /// </summary>
    private bool _mainRunning;
    /// <summary>
    /// True while a hook has not yet returned to HookSentinel. The next Frame then resumes it
    /// instead of starting a new one.
    /// </summary>
    private bool _hookRunning;
    /// <summary>
    /// Set by HALT or by status polling on the main processor. Run stops its loop when it sees it.
    /// </summary>
    private bool _halted;
    /// <summary>
    /// First byte of the two-byte VDP control sequence on port 0x99. _vdpLatchCount says whether
    /// that byte is pending.
    /// </summary>
    private int _vdpAddressLatch;
    private int _vdpLatchCount;
    /// <summary>
    /// Palette index from port 0x9A, plus the byte phase and the partly assembled value for port
    /// 0x9B.
    /// </summary>
    private byte _paletteLatch;
    private bool _paletteHigh;
    private ushort _paletteValue;
    /// <summary>
    /// Address skipped like an immediate RET unless _allowBlocked is set, which happens only during
    /// CallRoutine.
    /// </summary>
    private ushort _blockedRoutine;
    private bool _allowBlocked;

    public bool HasHeader { get; private set; }
    public ushort InitAddress { get; private set; }

    /// <summary>
    /// Goes through MachinePorts, so reads keep their side effects, such as clearing the VDP status
    /// flag or advancing the VRAM address.
    /// </summary>
    public byte ReadPort(int port) => _cpu.PortsSpace[port & 0xFF];
    public void WritePort(int port, byte value) => _cpu.PortsSpace[port & 0xFF] = value;

    /// <summary>PC of the background processor (ISR or main loop).</summary>
    public ushort Pc => _cpu.Registers.PC;

    /// <summary>PC of the hook processor, to profile what the ISR is waiting for.</summary>
    public ushort HookPc => _isrCpu.Registers.PC;

    /// <summary>True if the last frame ran out of instructions instead of finishing the hook.</summary>
    public bool HookBudgetExhausted { get; private set; }

    /// <summary>Writes to MSX-MUSIC / MSX-AUDIO that this machine does not emulate.</summary>
    public int FmWrites { get; private set; }
    public int Y8950Writes { get; private set; }

    /// <summary>Writes to the SCC+ registers this machine does not keep.</summary>
    public int SccPlusWrites { get; private set; }

    /// <summary>Calls to BIOS entries this machine does not emulate.</summary>
    public IReadOnlyDictionary<ushort, int> BiosCalls => _biosHits;

    /// <summary>
    /// Flat 64K RAM seen in slot 3, and the 16K BIOS image seen in page 0 of slot 0.
    /// </summary>
    private readonly byte[] _ram = new byte[0x10000];
    private readonly byte[] _bios = new byte[0x4000];
    private readonly byte[] _psgRegisters = new byte[16];
    /// <summary>
    /// Last value per SCC (chip, register), kept even when capture is off, so ResetCapture can
    /// replay it at time zero.
    /// </summary>
    private readonly Dictionary<(byte Chip, byte Register), byte> _sccState = new();

    // Slot of an external SCC cartridge; only slot 2 is honoured.
    public int ExternalSccSlot { get; set; } = -1;

    /// <summary>
    /// Main processor for INIT, the main loop and directly called routines. _isrCpu runs only the
    /// interrupt hooks.
    /// </summary>
    private readonly Z80Processor _cpu = new();
    private readonly Z80Processor _isrCpu = new();
    private readonly List<VgmEvent> _events = new(4096);
    private readonly Dictionary<ushort, int> _biosHits = new();

    /// <summary>
    /// Keyboard matrix rows 0-8 with a set bit meaning pressed. Reads return them inverted, as
    /// active-low hardware would.
    /// </summary>
    private readonly byte[] _keys = new byte[9];
    /// <summary>
    /// PPI port C. Its low nibble selects the keyboard row, so the start value 0x50 selects row 0.
    /// </summary>
    private byte _portC = 0x50;
    /// <summary>
    /// Active-low joystick state: bits 0-3 are up, down, left and right, and bits 4-5 are the two
    /// triggers.
    /// </summary>
    private byte _joystick = 0xFF;

    /// <summary>
    /// VRAM transfer log, capped at 65536 entries by TraceSpan.
    /// </summary>
    private readonly List<VramSpan> _vramSpans = new(16384);
    private readonly List<VdpWrite> _vdpWrites = new(512);

    private double _refreshRate = 60;
    private int _vdpMode = 1;
    private int _vdpAttributeBase = 0x2000;
    private int _textColumns = 40;
    private int _vdpPatternBase = 0;
    private int _textColumn, _textRow;

    public bool TraceWrites { get; set; }
    public int VdpAddress { get; private set; }
    public IReadOnlyList<VdpWrite> VdpWrites => _vdpWrites;
    public IReadOnlyList<VramSpan> VramSpans => _vramSpans;
    public Action<int, byte, ushort>? RamWriteHook { get; set; }
    public Action<int, ushort>? RamReadHook { get; set; }

    public double RefreshRate
    {
        get => _refreshRate;
        // Clamped, so a rate of 0 or a huge value can never reach the divisions in Frame and
        // SamplesPerFrame.
        set => _refreshRate = Math.Clamp(value, 25, 120);
    }

    public int FramesPerSecond => (int)Math.Round(_refreshRate);
    /// <summary>
    /// Samples per frame, for example 44100 / 60 = 735 and 44100 / 50 = 882.
    /// </summary>
    public int SamplesPerFrame => (int)Math.Round(SampleRate / _refreshRate);

    /// <summary>
    /// Reports the MSX H.TIMI and H.KEYI hooks only when IsHookInstalled finds code there,
    /// otherwise 0.
    /// </summary>
    public ushort TimerHook => IsHookInstalled(0xFD9F) ? (ushort)0xFD9F : (ushort)0;
    public ushort KeyHook => IsHookInstalled(0xFD9A) ? (ushort)0xFD9A : (ushort)0;

    public byte[] Vram { get; } = new byte[0x20000];
    public ushort[] Palette { get; } = new ushort[16];
    public byte[] VdpRegisters { get; } = new byte[24];

    public bool CapturePsg { get; set; } = true;
    public bool CaptureScc { get; set; } = true;
    public List<(ushort, byte)> Trace { get; } = new();
    public List<string> Warnings { get; } = new();

    public MiniMsx(byte[] rom, RomMapper mapper = RomMapper.Auto, bool? scc = null)
    {
        // Rejects a null ROM and any image smaller than one 16K page.
        _rom = rom ?? throw new ArgumentNullException(nameof(rom));
        if (rom.Length < 0x4000) throw new ArgumentException("ROM too small", nameof(rom));
        _cartridge = new Cartridge(rom, mapper, scc);
        // Every BIOS byte is a RET, so a BIOS entry that TryBios does not emulate returns straight
        // away. Bytes 6 and 7 carry 0x98, the VDP port that programs read from there.
        Array.Fill<byte>(_bios, 0xC9);
        _bios[0x06] = 0x98;
        _bios[0x07] = 0x98;

        // Page 0 is the BIOS (slot 0) and page 3 RAM (slot 3). The cartridge sits in
        // slot 1 on page 1 (RAM there if it loads at 0x8000), and on page 2 when it is
        // banked, larger than 16K or loaded at 0x8000.
        bool bankedPresent = _cartridge.IsBanked || rom.Length > 0x4000
            || _cartridge.LoadBase == 0x8000;
        // A cartridge loaded at 0x8000 puts RAM (slot 3) on page 1.
        int cartridgeSlot = _cartridge.LoadBase == 0x8000 ? 3 : 1;
        // Example: a 32K cartridge at 0x4000 gives 0 | 1<<2 | 1<<4 | 0xC0 = 0xD4. One loaded at
        // 0x8000 gives 0 | 3<<2 | 1<<4 | 0xC0 = 0xDC. Page 3 is always slot 3.
        _slotRegister = (byte)((0 << 0) | (cartridgeSlot << 2) | ((bankedPresent ? 1 : 3) << 4) | 0xC0);

        // System area to mimic what the BIOS leaves in RAM.
        InitSystemArea();

        // Both processors share one memory adapter and one port adapter, so RAM, slots and chip
        // state are common to them.
        MachineMemory memory = new(this);
        MachinePorts ports = new(this);
        _cpu.Memory = memory;
        _cpu.PortsSpace = ports;
        // Call pushes return addresses here.
        _cpu.Registers.SP = unchecked((short)0xF380);  // the MSX BIOS leaves the stack around F380

        // Hook processor: shares RAM and ports with _cpu, but its own stack so the main
        // loop can be resumed afterwards without running the IRQ prologue on top of it.
        _isrCpu.Memory = memory;
        _isrCpu.PortsSpace = ports;
        // The hook stack sits apart from the main stack, so a hook never overwrites the main
        // loop's frames.
        _isrCpu.Registers.SP = unchecked((short)0xFF00);
    }

    public (RomMapper, bool) CartridgeInfo => (_cartridge.Mapper, _cartridge.Scc);
    public bool IsBanked => _cartridge.IsBanked;
    public int Banks8 => _cartridge.Banks8;

    /// <summary>
    /// Prefers the timer hook when both are installed.
    /// </summary>
    public ushort InterruptHook => TimerHook != 0 ? TimerHook : KeyHook;

    private bool IsHookInstalled(ushort address)
    {
        // RAM starts zeroed, so a hook counts as installed only when its first byte is neither NOP
        // (0x00) nor RET.
        byte opcode = _ram[address];
        return opcode != 0x00 && opcode != 0xC9;
    }

    private void InitSystemArea()
    {
        _ram[0xFCC1] = 0x00;                // EXPTBL: slot 0 not expanded
        _ram[0xFC48] = 0x00;                // BOTTOM = 0x8000
        _ram[0xFC49] = 0x80;
        _ram[0xFC4A] = 0x80;                // HIMEM = 0xF380
        _ram[0xFC4B] = 0xF3;
        // Trigger byte that RefreshBiosKeyState rewrites each frame. 0xFF means nothing is
        // pressed.
        _ram[0xF3E8] = 0xFF;
        // Key rows start all ones, which means no key is down in the BIOS's active-low work area.
        Array.Fill<byte>(_ram, 0xFF, 0xFBE5, 11);   // NEWKEY
        Array.Fill<byte>(_ram, 0xFF, 0xFBDA, 11);   // OLDKEY
    }

    public bool Boot(int maxInstructions = 4_000_000)
    {
        int loadBase = _cartridge.LoadBase;
        // A plain cartridge starts with 'AB' at its load address, followed by the INIT address as
        // a little-endian word.
        HasHeader = Memory((ushort)loadBase) == (byte)'A' && Memory((ushort)(loadBase + 1)) == (byte)'B';
        InitAddress = HasHeader ? ReadWord((ushort)(loadBase + 2)) : (ushort)0;
        if (!HasHeader)
        {
            Warnings.Add($"no 'AB' header at 0x{loadBase:X4}: this does not look like a plain cartridge "
                + "(wrong mapper, or a BASIC/disk-loaded program)");
        }

        if (InitAddress != 0)
        {
            // Call pushes 1 as the return address and stops when INIT returns there or the
            // instruction budget runs out.
            Call(InitAddress, maxInstructions);
        }
        else if (HasHeader)
        {
            Warnings.Add("the header has no INIT (BASIC/statement ROM): only the hooks can run the game");
        }

        // Runs the FEDA hook only if INIT installed code there.
        if (IsHookInstalled(0xFEDA))
        {
            Call(0xFEDA, maxInstructions);
        }

        // If INIT never returned, PC is still inside cartridge or RAM code at 0x4000 or above.
        // Frame then treats that as the main loop and keeps resuming it.
        _mainRunning = _cpu.Registers.PC >= 0x4000;
        // True only if a key or timer hook exists to drive the game frame by frame.
        return InterruptHook != 0;
    }

    public bool MainRunning
    {
        get => _mainRunning;
        set => _mainRunning = value;
    }

    /// <summary>
    /// One video frame: raises the interrupt flag, updates the jiffy and key state, runs or resumes
    /// the hook, then gives the main loop the rest of the frame.
    /// </summary>
    public void Frame(int maxInstructions = 200_000)
    {
        HookBudgetExhausted = false;
        _tStatesAtBase = _tStates;
        _vdpStatus = 0x80;
        _emptyStatusReads = 0;
        // BIOS copy of the VDP status, so code reading it from RAM also sees the new frame.
        _ram[0xF3E7] = 0x80;

        // 16-bit jiffy counter at FC9E. It wraps from 65535 to 0 through the ushort.
        ushort jiffy = (ushort)(_ram[0xFC9E] | (_ram[0xFC9F] << 8));
        jiffy++;
        _ram[0xFC9E] = (byte)(jiffy & 0xFF);
        _ram[0xFC9F] = (byte)(jiffy >> 8);

        RefreshBiosKeyState();

        // With the default 200,000 the hook gets 66,666 instructions. Any budget below 6,000 still
        // leaves it 2,000.
        int hookBudget = Math.Max(2000, maxInstructions / 3);
        // A hook that ran out of budget last frame is continued where it stopped rather than
        // started again.
        if (_hookRunning)
        {
            ResumeHook(hookBudget);
        }
        else
        {
            CallHook(KeyHook, hookBudget);
            // The timer hook starts only if the key hook has returned, because both share one
            // processor and stack.
            if (!_hookRunning)
            {
                CallHook(TimerHook, hookBudget);
            }
        }

        if (_mainRunning)
        {
            long frameCycles = (long)(CpuClock / Math.Max(1, RefreshRate));
            // The main loop gets the remaining instructions, 200,000 - 2 × 66,666 = 66,668 by
            // default, and stops at the end of the frame's T-states.
            Run(_cpu, Math.Max(2000, maxInstructions - hookBudget * 2), _tStatesAtBase + frameCycles);
        }

        // Moves to the next frame. Events stamped during this frame stayed within it because of
        // the clamp in Stamp.
        _sample += SamplesPerFrame;
    }

    private void RefreshBiosKeyState()
    {
        // Copies the current NEWKEY rows into OLDKEY before writing the new ones, so code
        // comparing the two sees each change for one frame.
        Array.Copy(_ram, 0xFBE5, _ram, 0xFBDA, 11);
        for (int row = 0; row < 9; row++)
        {
            _ram[0xFBE5 + row] = (byte)~_keys[row];
        }

        // Trigger byte: bit 0 follows the space key (row 8 bit 0), and bits 4 and 5 follow the two
        // joystick triggers, each cleared when pressed.
        byte triggers = 0xFF;
        if ((_keys[8] & 0x01) != 0) triggers &= 0xFE;
        if ((_joystick & 0x10) == 0) triggers &= 0xEF;
        if ((_joystick & 0x20) == 0) triggers &= 0xDF;
        _ram[0xF3E8] = triggers;
    }

    /// <summary>
    /// Starts a hook on a fresh hook stack whose only entry is HookSentinel, so the hook's final
    /// RET lands on the sentinel.
    /// </summary>
    private void CallHook(ushort address, int maxInstructions)
    {
        if (address == 0 || !IsHookInstalled(address)) return;

        var registers = _isrCpu.Registers;
        registers.SP = unchecked((short)0xFF00);
        registers.SP -= 2;
        WriteWord((ushort)registers.SP, HookSentinel);
        registers.PC = address;
        _hookRunning = true;
        ResumeHook(maxInstructions);
    }

    /// <summary>
    /// Checks for the sentinel before each step. When the budget runs out, _hookRunning stays true
    /// and HookBudgetExhausted is raised for this frame.
    /// </summary>
    private void ResumeHook(int maxInstructions)
    {
        var registers = _isrCpu.Registers;
        for (int i = 0; i < maxInstructions; i++)
        {
            if (registers.PC == HookSentinel)
            {
                _hookRunning = false;
                return;
            }
            Step(_isrCpu);
        }
        HookBudgetExhausted = true;
    }

    /// <summary>
    /// Runs the hook once from scratch and samples PC every eighth instruction. It returns whether
    /// the hook returned, where it stopped, and the most frequent PCs. Any hook that Frame had
    /// suspended is abandoned, because the hook stack is reset.
    /// </summary>
    public (bool, ushort, IReadOnlyList<(ushort, int)>) ProfileHook(int maxInstructions = 200_000, int top = 8)
    {
        // Unlike InterruptHook, this prefers the key hook.
        ushort hook = KeyHook != 0 ? KeyHook : TimerHook;
        if (hook == 0)
        {
            return (true, (ushort)0, Array.Empty<(ushort, int)>());
        }

        var registers = _isrCpu.Registers;
        _hookRunning = false;
        registers.SP = unchecked((short)0xFF00);
        registers.SP -= 2;
        WriteWord((ushort)registers.SP, HookSentinel);
        registers.PC = hook;

        Dictionary<ushort, int> samples = new();
        bool returned = false;
        for (int i = 0; i < maxInstructions; i++)
        {
            if (registers.PC == HookSentinel)
            {
                returned = true;
                break;
            }
            if ((i & 7) == 0)
            {
                ushort pc = registers.PC;
                samples[pc] = samples.TryGetValue(pc, out int count) ? count + 1 : 1;
            }
            Step(_isrCpu);
        }

        List<(ushort, int)> hot = new(samples.Count);
        foreach (var pair in samples)
        {
            hot.Add((pair.Key, pair.Value));
        }
        // Sorts by sample count, highest first, so the range below holds the hottest addresses.
        hot.Sort((x, y) => y.Item2.CompareTo(x.Item2));
        return (returned, registers.PC, hot.GetRange(0, Math.Min(top, hot.Count)));
    }

    /// <summary>
    /// Steps a processor until it returns to the fake address 1 or the sentinel, executes HALT,
    /// polls an empty VDP status three times, passes the cycle limit, or uses up its budget.
    /// </summary>
    private void Run(Z80Processor cpu, int maxInstructions, long cycleLimit = long.MaxValue)
    {
        var registers = cpu.Registers;
        // Clears any flag left over from an earlier Call, which steps over HALT without ending.
        _halted = false;
        for (int i = 0; i < maxInstructions; i++)
        {
            ushort pc = registers.PC;
            if (pc == 1 || pc == HookSentinel)
            {
                if (cpu == _cpu)
                {
                    _mainRunning = false;
                }
                return;
            }
            Step(cpu);
            if (_halted)
            {
                _halted = false;
                return;
            }
            if (_tStates >= cycleLimit) return;
        }
    }

    public void TriggerSound(ushort routine, int id, int maxInstructions = 200_000)
        => TriggerSound(routine, id, SoundIdMode.A, maxInstructions);

    public void TriggerSound(ushort routine, int id, SoundIdMode mode, int maxInstructions = 200_000)
    {
        // Only the low byte of the id reaches the routine, so 300 becomes 44.
        byte value = (byte)id;
        switch (mode)
        {
            // In HL, DE and BC modes the value also stays in A, and in HL mode it lands in both L
            // and H.
            case SoundIdMode.HL:
                CallRoutine(routine, value, value, 0, 0, maxInstructions);
                break;
            case SoundIdMode.DE:
                CallRoutine(routine, value, 0, value, 0, maxInstructions);
                break;
            case SoundIdMode.BC:
                CallRoutine(routine, value, 0, 0, value, maxInstructions);
                break;
            default:
                CallRoutine(routine, value, 0, 0, 0, maxInstructions);
                break;
        }
    }

    /// <summary>
    /// Loads A and the register pairs, then runs the routine on the main processor as a nested
    /// Call. The blocked routine may run during it, and the finally resets that permission even if
    /// the core throws.
    /// </summary>
    public void CallRoutine(ushort routine, byte a = 0, ushort hl = 0, ushort de = 0, ushort bc = 0, int maxInstructions = 200_000)
    {
        var registers = _cpu.Registers;
        registers.A = a;
        registers.HL = (short)hl;
        registers.DE = (short)de;
        registers.BC = (short)bc;
        _allowBlocked = true;
        try
        {
            Call(routine, maxInstructions);
        }
        finally
        {
            _allowBlocked = false;
        }
    }

    /// <summary>
    /// 0 turns blocking off, since Step checks for a nonzero address.
    /// </summary>
    public void BlockGameCalls(ushort routine) => _blockedRoutine = routine;

    /// <summary>
    /// The address is masked into the 16K BIOS image, so 0x4006 patches offset 6.
    /// </summary>
    public void SetBiosByte(ushort address, byte value) => _bios[address & 0x3FFF] = value;

    /// <summary>
    /// mask is a bit number, not a bit mask. Row 15 drives the active-low joystick byte, rows 0-8
    /// drive the active-high key rows, and any other row is ignored.
    /// </summary>
    public void PressKey(int row, int mask, bool pressed)
    {
        if (row == 15)
        {
            if (pressed)
            {
                _joystick &= (byte)~(1 << mask);
            }
            else
            {
                _joystick |= (byte)(1 << mask);
            }
            return;
        }

        if (row < 0 || row > 8) return;

        if (pressed)
        {
            _keys[row] |= (byte)(1 << mask);
        }
        else
        {
            _keys[row] &= (byte)~(1 << mask);
        }
    }

    public void ReleaseAllKeys()
    {
        Array.Clear(_keys);
        _joystick = 0xFF;
    }

    /// <summary>
    /// Starts a new capture at sample 0 and resets the time base. With includeChipState it seeds
    /// time-zero events from the PSG registers 0-13 and the stored SCC state, so the recording
    /// starts from the chips' current setup.
    /// </summary>
    public void ResetCapture(bool includeChipState = false)
    {
        _events.Clear();
        _sample = 0;
        _tStatesAtBase = _tStates;
        PitchWriteCount = 0;
        if (!includeChipState) return;

        if (CapturePsg)
        {
            for (int register = 0; register <= 13; register++)
            {
                _events.Add(new VgmEvent(0, VgmEventKind.Psg, (byte)register, _psgRegisters[register], 0));
            }
        }

        if (CaptureScc)
        {
            // Sorted by chip and register so the seeded events come out in the same order on every
            // run.
            foreach (var entry in _sccState.OrderBy(p => p.Key.Chip).ThenBy(p => p.Key.Register))
            {
                _events.Add(new VgmEvent(0, VgmEventKind.Scc, entry.Key.Chip, entry.Key.Register, entry.Value));
            }
        }
    }

    /// <summary>
    /// Moves the capture clock by a frame, or by the given sample count, without running code. It
    /// also resets the time base so the next stamps start from there.
    /// </summary>
    public void Advance(int samples = -1)
    {
        _sample += samples < 0 ? SamplesPerFrame : samples;
        _tStatesAtBase = _tStates;
    }

    /// <summary>
    /// A totalSamples of 0 or less uses the samples reached so far as the length.
    /// </summary>
    public VgmFile BuildVgm(string name, int totalSamples = 0)
        => VgmFile.FromEvents(_events, totalSamples > 0 ? totalSamples : _sample, PsgClock, name);

    public int EventCount => _events.Count;
    public IReadOnlyList<VgmEvent> CapturedEvents => _events;
    /// <summary>
    /// Counts captured writes to PSG registers 0-5 and to SCC chips 1 and 3.
    /// </summary>
    public int PitchWriteCount { get; private set; }

    public void CallAddress(ushort address, int maxInstructions = 50_000) => Call(address, maxInstructions);

    /// <summary>
    /// Bank state is delegated to the cartridge and can be restored after an experimental run.
    /// </summary>
    public int[] SaveBanks() => _cartridge.Snapshot();
    public void RestoreBanks(int[] state) => _cartridge.Restore(state);
    public void SetBank(ushort address, int bank) => _cartridge.SetBankAt(address, bank);

    /// <summary>
    /// Pushes 1 on the main stack and steps until a RET pops it. It returns false when the budget
    /// runs out first. There is no cycle limit, and HALT is stepped over rather than ending the
    /// call.
    /// </summary>
    private bool Call(ushort address, int maxInstructions)
    {
        var registers = _cpu.Registers;
        registers.SP -= 2;
        WriteWord((ushort)registers.SP, 1);  // returning to 1 ends the call
        registers.PC = address;
        for (int i = 0; i < maxInstructions; i++)
        {
            if (registers.PC == 1) return true;
            Step(_cpu);
        }
        return false;
    }

    public Action<ushort>? PcTrace { get; set; }

    /// <summary>
    /// Each step runs in this order: PC trace, blocked routine, BIOS intercept, HALT, then one real
    /// instruction whose T-states go into _tStates.
    /// </summary>
    private void Step(Z80Processor cpu)
    {
        var registers = cpu.Registers;
        ushort pc = registers.PC;
        PcTrace?.Invoke(pc);

        if (pc == _blockedRoutine && _blockedRoutine != 0 && !_allowBlocked)
        {
            // Acts like an immediate RET: pops the caller's return address and skips the routine.
            registers.PC = ReadWord((ushort)registers.SP);
            registers.SP += 2;
            return;
        }

        // BIOS entries are intercepted only while page 0 maps slot 0. With RAM switched in there,
        // code at low addresses runs normally.
        if (pc < 0x4000 && SlotOf(0) == 0 && TryBios(registers, pc)) return;

        if (Memory(pc) == 0x76)
        {
            // HALT: skip it and end the slice of the main processor.
            registers.PC = (ushort)(pc + 1);
            if (cpu == _cpu)
            {
                _halted = true;
            }
            return;
        }

        _tStates += cpu.ExecuteNextInstruction();
    }

    /// <summary>
    /// Emulated entries update state and then pop the return address as the BIOS's RET would. Any
    /// other address is counted, except the first four, and returns false so the RET byte in _bios
    /// runs.
    /// </summary>
    private bool TryBios(IZ80Registers registers, ushort pc)
    {
        switch (pc)
        {
            case 0x000C: // RDSLT
                // Only the primary slot in the low two bits of A is used, and HL is the address.
                registers.A = ReadSlot(registers.A & 3, (ushort)registers.HL);
                ReturnFromBios(registers);
                return true;

            case 0x0014: // WRSLT
                WriteSlot(registers.A & 3, (ushort)registers.HL, registers.E);
                ReturnFromBios(registers);
                return true;

            // Jumps to IX without switching slots or pushing anything, so the target's RET returns
            // straight to whoever called CALSLT.
            case 0x001C: // CALSLT
                registers.PC = (ushort)registers.IX;
                return true;

            case 0x0024: // ENASLT
            {
                // The page comes from the top two bits of H. Example: H = 0x80 gives page 2, so
                // slot A & 3 replaces bits 4-5.
                int page = (registers.H >> 6) & 3;
                int slot = registers.A & 3;
                _slotRegister = (byte)((_slotRegister & ~(3 << page * 2)) | (slot << page * 2));
                ReturnFromBios(registers);
                return true;
            }

            case 0x0030: // CALLF
                // CALLF does not pop its own return address here, because InterSlotCall rewrites
                // it.
                InterSlotCall(registers);
                return true;

            case 0x0090: // GICINI
                for (int register = 0; register <= 6; register++)
                {
                    PsgWrite(register, 0);
                }
                // Sets the mixer, register 7, to 0xB8, and zeroes the tone, noise and volume
                // registers. Every write goes through PsgWrite and is captured.
                PsgWrite(7, 0xB8);
                for (int register = 8; register <= 10; register++)
                {
                    PsgWrite(register, 0);
                }
                ReturnFromBios(registers);
                return true;

            case 0x0093: // WRTPSG
                PsgWrite(registers.A, registers.E);
                ReturnFromBios(registers);
                return true;

            case 0x0096: // RDPSG
                registers.A = ReadPsgRegister(registers.A);
                ReturnFromBios(registers);
                return true;

            case 0x00D5: // GTSTCK
                // A = 0 reads the cursor keys, 1 reads the joystick, and any other port gives 0
                // (centre).
                registers.A = registers.A switch
                {
                    0 => CursorDirection(),
                    1 => JoystickDirection(),
                    _ => (byte)0
                };
                ReturnFromBios(registers);
                return true;

            case 0x00D8: // GTTRIG
                // 0 is the space bar, 1 is joystick trigger A and 3 is trigger B. The result is
                // 0xFF when pressed and 0 otherwise.
                registers.A = registers.A switch
                {
                    0 => (byte)((_keys[8] & 0x01) != 0 ? 0xFF : 0),
                    1 => (byte)((_joystick & 0x10) == 0 ? 0xFF : 0),
                    3 => (byte)((_joystick & 0x20) == 0 ? 0xFF : 0),
                    _ => (byte)0
                };
                ReturnFromBios(registers);
                return true;

            case 0x013E: // RDVDP
                registers.A = ReadVdpStatus();
                ReturnFromBios(registers);
                return true;

            case 0x0138: // RSLREG
                registers.A = _slotRegister;
                ReturnFromBios(registers);
                return true;

            case 0x013B: // WSLREG
                _slotRegister = registers.A;
                ReturnFromBios(registers);
                return true;

            case 0x0141: // SNSMAT
            {
                int row = registers.A & 0x0F;
                // Same row decoding as port 0xA9: rows 0-8 inverted, row 15 the joystick, and
                // anything else 0xFF.
                registers.A = row == 15 ? _joystick : row <= 8 ? (byte)~_keys[row] : (byte)0xFF;
                ReturnFromBios(registers);
                return true;
            }

            case 0x004A: // RDVRM
                registers.A = Vram[registers.HL & VramMask];
                ReturnFromBios(registers);
                return true;

            case 0x004D: // WRTVRM
                Vram[registers.HL & VramMask] = registers.A;
                ReturnFromBios(registers);
                return true;

            case 0x0050: // SETRD
                VdpAddress = registers.HL & VramMask;
                _vdpLatchCount = 0;
                ReturnFromBios(registers);
                return true;

            case 0x0047: // WRTVDP
            {
                // The register number comes from C and the value from B. The log's frame index is
                // _sample / 735, which counts 60 Hz frames whatever the refresh rate.
                int register = registers.C & 0x3F;
                SetVdpRegister(register, registers.B);
                if (register < VdpRegisters.Length)
                {
                    _vdpWrites.Add(new VdpWrite(_sample / 735, register, registers.B));
                }
                ReturnFromBios(registers);
                return true;
            }

            case 0x0053: // SETWRT
                SetVdpWriteAddress(registers.HL);
                TraceSpan(registers.HL, 0, registers);
                ReturnFromBios(registers);
                return true;

            case 0x0056: // FILVRM
                VdpFill(registers.HL, registers.BC, registers.A);
                TraceSpan(registers.HL, registers.BC, registers);
                ReturnFromBios(registers);
                return true;

            case 0x0059: // LDIRMV
                // Copies BC bytes from VRAM at DE into memory at HL, going through slot decoding
                // for each write.
                for (int i = 0; i < registers.BC; i++)
                {
                    Write((ushort)(registers.HL + i), Vram[(registers.DE + i) & VramMask]);
                }
                ReturnFromBios(registers);
                return true;

            case 0x005C: // LDIRVM
                // Sets the write address to DE, then streams BC bytes from HL through the data
                // port handler, so VdpAddress ends just past the block.
                SetVdpWriteAddress(registers.DE);
                TraceSpan(registers.DE, registers.BC, registers);
                for (int i = 0; i < registers.BC; i++)
                {
                    WriteVdpData(Memory((ushort)(registers.HL + i)));
                }
                ReturnFromBios(registers);
                return true;

            case 0x005F: // CHGMOD
                _vdpMode = registers.A;
                ReturnFromBios(registers);
                return true;

            case 0x006C: // INITXT
            case 0x006F: // INIT32
            {
                // Sets up the text screen's VDP registers and puts the CHPUT cursor at 0,0. INITXT
                // sets 40 columns and INIT32 sets 32.
                int columns = pc == 0x006C ? 40 : 32;
                _textColumns = columns;
                SetVdpRegister(0, 0x00);
                SetVdpRegister(1, pc == 0x006C ? (byte)0x00 : (byte)0x40);
                SetVdpRegister(2, columns == 40 ? (byte)0x00 : (byte)0x0E);
                SetVdpRegister(3, 0xF0);
                SetVdpRegister(4, 0x07);
                SetVdpRegister(5, 0x76);
                SetVdpRegister(6, 0x03);
                SetVdpRegister(7, 0xF0);
                _textColumn = 0;
                _textRow = 0;
                ReturnFromBios(registers);
                return true;
            }

            case 0x0072: // INIGRP
                _vdpMode = 2;
                SetVdpRegister(0, 0x02);
                SetVdpRegister(1, 0xE0);
                SetVdpRegister(2, 0x0E);
                SetVdpRegister(3, 0x80);
                SetVdpRegister(4, 0x00);
                SetVdpRegister(5, 0x76);
                SetVdpRegister(6, 0x03);
                SetVdpRegister(7, 0x00);
                ReturnFromBios(registers);
                return true;

            case 0x00A2: // CHPUT
            {
                byte character = registers.A;
                if (character == 13)
                {
                    _textColumn = 0;
                    _textRow++;
                }
                else if (character == 10)
                {
                    _textRow++;
                }
                else if (character >= 32)
                {
                    // Name table base from register 2. With register 1 = 0x00 (INITXT) the mask is
                    // 0x03 and register 2 = 0x00, so the base is 0. Row 2, column 5 at 40 columns
                    // then writes VRAM 85.
                    int nameMask = (VdpRegisters[1] & 0x10) != 0 ? 0x0F : 0x03;
                    int nameTable = (VdpRegisters[2] & nameMask) << 10;
                    Vram[(nameTable + _textRow * _textColumns + _textColumn) & VramMask] = character;
                    _textColumn++;
                    if (_textColumn >= _textColumns)
                    {
                        _textColumn = 0;
                        _textRow++;
                    }
                }
                // The row wraps to 0 after row 23 instead of scrolling.
                _textRow %= 24;
                // The cursor position is stored zero-based, the row in CSRY and the column in CSRX.
                _ram[0xF3DC] = (byte)_textRow;
                _ram[0xF3DD] = (byte)_textColumn;
                ReturnFromBios(registers);
                return true;
            }

            case 0x0084: // CALPAT
                // Example: pattern 3 gives HL = base + 24. CALATR gives 4 bytes per sprite, so
                // sprite 3 gives HL = base + 12.
                registers.HL = (short)(_vdpPatternBase + registers.A * 8);
                ReturnFromBios(registers);
                return true;

            case 0x0087: // CALATR
                registers.HL = (short)(_vdpAttributeBase + registers.A * 4);
                ReturnFromBios(registers);
                return true;

            default:
                if (pc >= 4)
                {
                    _biosHits[pc] = _biosHits.TryGetValue(pc, out int hits) ? hits + 1 : 1;
                }
                return false;
        }
    }

    /// <summary>
    /// Cursor keys are in row 8: bit 4 left, bit 5 up, bit 6 down, bit 7 right.
    /// </summary>
    private byte CursorDirection()
    {
        byte row = _keys[8];
        bool left = (row & 0x10) != 0;
        bool up = (row & 0x20) != 0;
        bool down = (row & 0x40) != 0;
        bool right = (row & 0x80) != 0;
        return Direction(up, down, left, right);
    }

    private byte JoystickDirection()
        => Direction((_joystick & 0x01) == 0, (_joystick & 0x02) == 0, (_joystick & 0x04) == 0, (_joystick & 0x08) == 0);

    /// <summary>
    /// Diagonals are checked first, so up plus right gives 2 rather than 1. The codes run clockwise
    /// from 1 (up) to 8 (up-left), with 0 for none. Up plus down alone gives 1.
    /// </summary>
    private static byte Direction(bool up, bool down, bool left, bool right)
    {
        if (up && right) return 2;
        if (down && right) return 4;
        if (down && left) return 6;
        if (up && left) return 8;
        if (up) return 1;
        if (right) return 3;
        if (down) return 5;
        if (left) return 7;
        return 0;
    }

    private void ReturnFromBios(IZ80Registers registers)
    {
        registers.PC = ReadWord((ushort)registers.SP);
        registers.SP += 2;
    }

    /// <summary>
    /// CALLF convention: the bytes after the call are inline data. The first is skipped, the next
    /// two are the target, and the new return address points past all three. The jump does not
    /// switch slots.
    /// </summary>
    private void InterSlotCall(IZ80Registers registers)
    {
        ushort inline = ReadWord((ushort)registers.SP);
        registers.SP += 2;
        ushort target = ReadWord((ushort)(inline + 1));
        ushort returnAddress = (ushort)(inline + 3);
        registers.SP -= 2;
        WriteWord((ushort)registers.SP, returnAddress);
        registers.PC = target;
    }

    private ushort ReadWord(ushort address)
        => (ushort)(Memory(address) | (Memory((ushort)(address + 1)) << 8));

    private void WriteWord(ushort address, ushort value)
    {
        Write(address, (byte)(value & 0xFF));
        Write((ushort)(address + 1), (byte)(value >> 8));
    }

    /// <summary>
    /// Example: address 0x8000 is page 2, so its slot is in bits 4-5 of the slot register.
    /// </summary>
    private int SlotOf(int address) => (_slotRegister >> ((address >> 14) * 2)) & 3;

    private byte ReadSlot(int slot, ushort address)
    {
        // Slot 0 maps the BIOS only in page 0. Slot 1 maps the cartridge only in 0x4000-0xBFFF,
        // and its SCC register area reads 0xFF. Slot 3 is flat RAM, and any other slot reads 0xFF.
        int offset = address;
        switch (slot)
        {
            case 0:
                return offset >= 0x4000 ? (byte)0xFF : _bios[offset];
            case 1:
                if (offset < 0x4000 || offset >= 0xC000 || _cartridge.IsScc(address)) return 0xFF;
                return _cartridge.Read(address);
            case 3:
                // The hook gets the main processor's PC even when the hook processor does the
                // read.
                RamReadHook?.Invoke(offset, _cpu.Registers.PC);
                return _ram[offset];
            default:
                return 0xFF;
        }
    }

    private void WriteSlot(int slot, ushort address, byte value)
    {
        int offset = address;
        // External SCC writes are handled only when ExternalSccSlot is 2. Every other write to
        // slot 2 is dropped.
        if (slot == ExternalSccSlot && slot == 2)
        {
            if ((offset & 0xF800) == 0x9000)
            {
                _externalSccBank = value;
                return;
            }
            // With the bank byte's low six bits set, 0x9800-0x9FFF writes become SCC registers
            // through their low address byte.
            if (offset >= 0x9800 && offset < 0xA000 && (_externalSccBank & 0x3F) == 0x3F)
            {
                CaptureSccRegister(offset & 0xFF, value);
            }
            return;
        }

        if (slot == 3)
        {
            // When tracing is on, only system-area writes at 0xF000 and above are logged.
            if (TraceWrites && offset >= 0xF000)
            {
                Trace.Add(((ushort)offset, value));
            }
            RamWriteHook?.Invoke(offset, value, _cpu.Registers.PC);
            _ram[offset] = value;
            return;
        }

        // Writes outside the cartridge window, or to slots 0 and 2, are dropped, so code can never
        // change the BIOS image this way.
        if (slot != 1 || offset < 0x4000 || offset >= 0xC000) return;

        if (_cartridge.IsScc(address))
        {
            CaptureSccRegister(offset & 0xFF, value);
            return;
        }

        // SCC+ register writes are only counted, and still go on to the cartridge's bank logic.
        if (offset >= 0xB800 && offset < 0xB900 && _cartridge.Mapper == RomMapper.KonamiScc)
        {
            SccPlusWrites++;
        }
        _cartridge.Write(address, value);
    }

    public byte Memory(ushort address) => ReadSlot(SlotOf(address), address);

    public void Write(ushort address, byte value) => WriteSlot(SlotOf(address), address, value);

    /// <summary>
    /// Example: 29,830 T-states into the frame gives 29,830 × 44100 / 3,579,545 ≈ 367.5, so the
    /// event lands at _sample + 367. The clamp keeps overruns inside the current frame.
    /// </summary>
    private int Stamp()
    {
        double elapsed = (_tStates - _tStatesAtBase) * SampleRate / CpuClock;
        return _sample + Math.Clamp((int)elapsed, 0, SamplesPerFrame - 1);
    }

    private void PsgWrite(int register, byte value)
    {
        register &= 0x0F;
        _psgRegisters[register] = value;
        // Registers 14 and 15 are stored for port access but never become events.
        if (!CapturePsg || register > 13) return;

        _events.Add(new VgmEvent(Stamp(), VgmEventKind.Psg, (byte)register, value, 0));
        if (register <= 5)
        {
            PitchWriteCount++;
        }
    }

    private byte ReadPsgRegister(int register)
    {
        register &= 0x0F;
        if (register == 14)
        {
            // When bit 6 of register 15 selects the second joystick port, the read returns 0xFF,
            // as if nothing were connected.
            return (_psgRegisters[15] & 0x40) != 0 ? (byte)0xFF : _joystick;
        }
        return _psgRegisters[register];
    }

    private void CaptureSccRegister(int register, byte value)
    {
        // 0x90-0x9F is folded onto 0x80-0x8F, so 0x95 becomes 0x85, which is chip 1, index 5.
        if (register >= 0x90 && register < 0xA0)
        {
            register -= 0x10;
        }

        byte chip, index;
        // Split: 0x00-0x7F is chip 0, 0x80-0x89 chip 1, 0x8A-0x8E chip 2, 0x8F chip 3, and 0xE0
        // and up chip 5. Writes in 0xA0-0xDF are ignored.
        if (register < 0x80)
        {
            chip = 0;
            index = (byte)register;
        }
        else if (register < 0x8A)
        {
            chip = 1;
            index = (byte)(register - 0x80);
        }
        else if (register < 0x8F)
        {
            chip = 2;
            index = (byte)(register - 0x8A);
        }
        else if (register == 0x8F)
        {
            chip = 3;
            index = 0;
        }
        else if (register >= 0xE0)
        {
            chip = 5;
            index = 0;
        }
        else
        {
            return;
        }

        _sccState[(chip, index)] = value;
        if (!CaptureScc) return;

        _events.Add(new VgmEvent(Stamp(), VgmEventKind.Scc, chip, index, value));
        if (chip == 1 || chip == 3)
        {
            PitchWriteCount++;
        }
    }

    private byte ReadKeyboard()
    {
        // The row comes from port C's low nibble: row 15 is the joystick, rows above 8 read all
        // ones.
        int row = _portC & 0x0F;
        if (row == 15) return _joystick;
        if (row > 8) return 0xFF;
        return (byte)~_keys[row];
    }

    private byte ReadVdpStatus()
    {
        byte status = _vdpStatus;
        _vdpStatus &= 0x7F;
        // The first read in a frame sees bit 7 and resets the counter. Code that keeps polling for
        // the next frame ends its slice on the third empty read.
        if ((status & 0x80) == 0)
        {
            // Polling for the next interrupt: end the slice.
            if (++_emptyStatusReads >= 3)
            {
                _halted = true;
            }
        }
        else
        {
            _emptyStatusReads = 0;
        }
        _ram[0xF3E7] = status;
        return status;
    }

    private void SetVdpRegister(int register, byte value)
    {
        if (register < 0 || register >= VdpRegisters.Length) return;

        VdpRegisters[register] = value;
        // Registers 0-7 are mirrored to the BIOS copies starting at F3DF, so code reading those
        // copies sees the new values.
        if (register < 8)
        {
            _ram[0xF3DF + register] = value;
        }
    }

    private void TraceSpan(int address, int count, IZ80Registers registers)
    {
        if (_vramSpans.Count >= 65536) return;

        // The word on top of the stack is the BIOS call's return address, which shows which game
        // routine started the transfer.
        ushort caller = ReadWord((ushort)registers.SP);
        _vramSpans.Add(new VramSpan(_sample / 735, address & VramMask, count, caller));
    }

    private void SetVdpWriteAddress(int address)
    {
        // Masked to 16K, and any half-written control sequence is dropped.
        VdpAddress = address & 0x3FFF;
        _vdpLatchCount = 0;
    }

    private void VdpFill(int address, int count, byte value)
    {
        for (int i = 0; i < count; i++)
        {
            Vram[(address + i) & VramMask] = value;
        }
    }

    /// <summary>
    /// Reads return VRAM at the current address and post-increment it within the 128K mask.
    /// </summary>
    private byte ReadVdpData()
    {
        byte value = Vram[VdpAddress & VramMask];
        VdpAddress = (VdpAddress + 1) & VramMask;
        return value;
    }

    private void WriteVdpData(byte value)
    {
        Vram[VdpAddress & VramMask] = value;
        VdpAddress = (VdpAddress + 1) & VramMask;
    }

    /// <summary>
    /// The first byte is only latched. With bit 7 set, the second byte makes the latched byte the
    /// value of register (second &amp; 0x3F). Otherwise it sets a 14-bit address: 0x00 then 0x58
    /// gives 0x1800.
    /// </summary>
    private void WriteVdpControl(byte value)
    {
        if (_vdpLatchCount == 0)
        {
            _vdpAddressLatch = value;
            _vdpLatchCount = 1;
            return;
        }

        _vdpLatchCount = 0;
        if ((value & 0x80) != 0)
        {
            int register = value & 0x3F;
            if (register < VdpRegisters.Length)
            {
                SetVdpRegister(register, (byte)_vdpAddressLatch);
                _vdpWrites.Add(new VdpWrite(_sample / 735, register, (byte)_vdpAddressLatch));
            }
            return;
        }

        VdpAddress = ((value & 0x3F) << 8) | _vdpAddressLatch;
    }

    private void WritePaletteIndex(byte value)
    {
        // Selecting an index restarts the two-byte sequence on port 0x9B.
        _paletteLatch = (byte)(value & 0x0F);
        _paletteHigh = false;
    }

    /// <summary>
    /// The first byte supplies bits 0-7 and the second supplies bits 8-11. The entry is stored only
    /// after the second byte, and the index stays the same for the next pair.
    /// </summary>
    private void WritePaletteData(byte value)
    {
        if (!_paletteHigh)
        {
            _paletteValue = (ushort)((_paletteValue & 0x0F00) | value);
            _paletteHigh = true;
            return;
        }

        _paletteValue = (ushort)(((value & 0x0F) << 8) | (_paletteValue & 0xFF));
        Palette[_paletteLatch] = _paletteValue;
        _paletteHigh = false;
    }

    /// <summary>
    /// Lists the warnings, unrecorded FM and Y8950 writes, SCC+ writes only above 200, and up to
    /// six of the most-called unemulated BIOS entries. VDP and screen setup entries are left out of
    /// that list.
    /// </summary>
    public IReadOnlyList<string> Diagnose()
    {
        List<string> notes = new(Warnings);
        if (FmWrites > 0)
        {
            notes.Add($"the game writes to MSX-MUSIC (YM2413): {FmWrites} writes that are NOT recorded");
        }
        if (Y8950Writes > 0)
        {
            notes.Add($"the game writes to MSX-AUDIO (Y8950): {Y8950Writes} writes that are NOT recorded");
        }
        if (SccPlusWrites > 200)
        {
            notes.Add($"the game writes to the SCC+ registers: {SccPlusWrites} writes that are NOT recorded");
        }

        foreach (var hit in _biosHits.OrderByDescending(p => p.Value).Take(6))
        {
            string name = BiosNames.TryGetValue(hit.Key, out string? known) ? known : "?";
            bool harmless = hit.Key switch
            {
                0x41 or 0x44 or 0x47 or 0x4A or 0x4D or 0x50 or 0x53 or 0x56 or 0x59 or 0x5C
                    or 0x5F or 0x62 or 0x6C or 0x6F or 0x72 or 0x75 or 0x156 => true,
                _ => false
            };
            if (!harmless)
            {
                notes.Add($"BIOS {hit.Key:X4} {name} was called {hit.Value}x and is a plain RET here");
            }
        }

        return notes;
    }

    /// <summary>
    /// Names used only by Diagnose. Addresses not listed show as "?".
    /// </summary>
    private static readonly IReadOnlyDictionary<ushort, string> BiosNames = new Dictionary<ushort, string>
    {
        [0x0041] = "DISSCR",
        [0x0044] = "ENASCR",
        [0x0047] = "WRTVDP",
        [0x004A] = "RDVRM",
        [0x004D] = "WRTVRM",
        [0x0050] = "SETRD",
        [0x0053] = "SETWRT",
        [0x0056] = "FILVRM",
        [0x0059] = "LDIRMV",
        [0x005C] = "LDIRVM",
        [0x005F] = "CHGMOD",
        [0x0062] = "CHGCLR",
        [0x006C] = "INITXT",
        [0x006F] = "INIT32",
        [0x0072] = "INIGRP",
        [0x0075] = "INIMLT",
        [0x0090] = "GICINI",
        [0x009C] = "CHSNS",
        [0x009F] = "CHGET",
        [0x00A2] = "CHPUT",
        [0x00D5] = "GTSTCK",
        [0x00D8] = "GTTRIG",
        [0x00DB] = "GTPAD",
        [0x00DE] = "GTPDL",
        [0x0138] = "RSLREG",
        [0x013B] = "WSLREG",
        [0x013E] = "RDVDP",
        [0x0141] = "SNSMAT",
        [0x0156] = "KILBUF",
        [0x0159] = "CALBAS",
    };

    /// <summary>
    /// Adapter that sends every memory access from the Z80 core through Memory and Write, so slot
    /// mapping, the cartridge mapper and the RAM hooks apply to each access.
    /// </summary>
    private sealed class MachineMemory : IMemory
    {
        private readonly MiniMsx _machine;

        public MachineMemory(MiniMsx machine)
        {
            _machine = machine;
        }

        public int Size => 0x10000;

        public byte this[int address]
        {
            get => _machine.Memory((ushort)address);
            set => _machine.Write((ushort)address, value);
        }

        /// <summary>
        /// Bulk writes also go through Write, so a block that crosses pages follows the current
        /// slot layout.
        /// </summary>
        public void SetContents(int startAddress, byte[] contents, int startIndex = 0, int? length = null)
        {
            int count = length ?? contents.Length - startIndex;
            for (int i = 0; i < count; i++)
            {
                this[startAddress + i] = contents[startIndex + i];
            }
        }

        public byte[] GetContents(int startAddress, int length)
        {
            byte[] contents = new byte[length];
            for (int i = 0; i < length; i++)
            {
                contents[i] = this[startAddress + i];
            }
            return contents;
        }
    }

    /// <summary>
    /// Port adapter for both processors. Reads decode the VDP, PSG, slot and PPI ports and return
    /// 0xFF for the rest, and writes to unknown ports are dropped.
    /// </summary>
    private sealed class MachinePorts : IMemory
    {
        private readonly MiniMsx _machine;

        public MachinePorts(MiniMsx machine)
        {
            _machine = machine;
        }

        public int Size => 256;

        public byte this[int port]
        {
            get
            {
                switch (port & 0xFF)
                {
                    case 0x98: return _machine.ReadVdpData();
                    case 0x99: return _machine.ReadVdpStatus();
                    case 0xA2: return _machine.ReadPsgRegister(_machine._psgLatch);
                    case 0xA8: return _machine._slotRegister;
                    case 0xA9: return _machine.ReadKeyboard();
                    case 0xAA: return _machine._portC;
                    default: return 0xFF;
                }
            }
            set
            {
                switch (port & 0xFF)
                {
                    // The FM ports are only counted, and no sound is recorded.
                    case 0x7C:
                    case 0x7D:
                        _machine.FmWrites++;
                        break;
                    case 0x98:
                        _machine.WriteVdpData(value);
                        break;
                    case 0x99:
                        _machine.WriteVdpControl(value);
                        break;
                    case 0x9A:
                        _machine.WritePaletteIndex(value);
                        break;
                    case 0x9B:
                        _machine.WritePaletteData(value);
                        break;
                    case 0xA0:
                        _machine._psgLatch = value;
                        break;
                    case 0xA1:
                        _machine.PsgWrite(_machine._psgLatch, value);
                        break;
                    case 0xA8:
                        _machine._slotRegister = value;
                        break;
                    case 0xAA:
                        _machine._portC = value;
                        break;
                    case 0xAB:
                        // PPI bit set/reset on port C; mode words are ignored.
                        if ((value & 0x80) == 0)
                        {
                            int bit = (value >> 1) & 7;
                            _machine._portC = (byte)((value & 1) != 0
                                ? _machine._portC | (1 << bit)
                                : _machine._portC & ~(1 << bit));
                        }
                        break;
                    case 0xC0:
                    case 0xC1:
                        _machine.Y8950Writes++;
                        break;
                }
            }
        }

        /// <summary>
        /// Bulk access has no meaning for ports. Writes are discarded and reads return zeros.
        /// </summary>
        public void SetContents(int startAddress, byte[] contents, int startIndex = 0, int? length = null)
        {
        }

        public byte[] GetContents(int startAddress, int length) => new byte[length];
    }
}
