// Stand-in for the Z80 core of the Z80.NET package (Konamiman.Z80dotNet), which no package
// registry here serves. It is written from the Z80's documented behaviour, with the members
// MiniMsx calls: the whole documented instruction set, the IXH/IXL/IYH/IYL forms, the flags and
// the usual T-state counts. Interrupts are never raised: DI, EI and IM only keep their state.
namespace Konamiman.Z80dotNet;

/// <summary>
/// A Z80 that executes one instruction at a time, with every memory access through
/// <see cref="Memory"/> and every IN and OUT through <see cref="PortsSpace"/>.
/// </summary>
public sealed class Z80Processor
{
    private const byte FlagC = 0x01;
    private const byte FlagN = 0x02;
    private const byte FlagPV = 0x04;
    private const byte FlagH = 0x10;
    private const byte FlagZ = 0x40;
    private const byte FlagS = 0x80;

    /// <summary>
    /// Sign, zero and the undocumented bits 3 and 5 of every byte value; <see cref="Szp"/> adds parity.
    /// </summary>
    private static readonly byte[] Sz = new byte[256];
    private static readonly byte[] Szp = new byte[256];

    private readonly Z80Registers _registers = new();

    static Z80Processor()
    {
        for (int value = 0; value < 256; value++)
        {
            Sz[value] = (byte)((value & 0xA8) | (value == 0 ? FlagZ : 0));
            bool even = (System.Numerics.BitOperations.PopCount((uint)value) & 1) == 0;
            Szp[value] = (byte)(Sz[value] | (even ? FlagPV : 0));
        }
    }

    /// <summary>The 64 KB address space.</summary>
    public IMemory Memory { get; set; } = null!;

    /// <summary>The 256 I/O ports, indexed by the 8-bit port number.</summary>
    public IMemory PortsSpace { get; set; } = null!;

    public IZ80Registers Registers => _registers;

    /// <summary>
    /// Executes the instruction at PC, its prefixes included, and returns the T-states it took.
    /// </summary>
    public int ExecuteNextInstruction()
    {
        byte opcode = FetchOpcode();
        return opcode switch
        {
            0xCB => ExecuteBitGroup(),
            0xED => ExecuteExtended(),
            0xDD => ExecuteIndexed(1),
            0xFD => ExecuteIndexed(2),
            _ => ExecuteMain(opcode, 0),
        };
    }

    private byte FetchOpcode()
    {
        // R counts opcode fetches in its low seven bits; bit 7 keeps what LD R,A set.
        _registers.R = (byte)((_registers.R & 0x80) | ((_registers.R + 1) & 0x7F));
        return Fetch();
    }

    private byte Fetch() => Memory[_registers.PC++];

    private ushort FetchWord()
    {
        byte low = Fetch();
        return (ushort)(low | (Fetch() << 8));
    }

    private byte Read(int address) => Memory[address & 0xFFFF];

    private void Write(int address, byte value) => Memory[address & 0xFFFF] = value;

    private ushort ReadWord(int address) => (ushort)(Read(address) | (Read(address + 1) << 8));

    private void WriteWord(int address, ushort value)
    {
        Write(address, (byte)value);
        Write(address + 1, (byte)(value >> 8));
    }

    private void Push(ushort value)
    {
        _registers.StackPointer -= 2;
        WriteWord(_registers.StackPointer, value);
    }

    private ushort Pop()
    {
        ushort value = ReadWord(_registers.StackPointer);
        _registers.StackPointer += 2;
        return value;
    }

    /// <summary>HL, IX or IY, as the prefix chose (mode 0, 1 or 2).</summary>
    private ushort GetPointer(int mode) => mode switch
    {
        1 => _registers.IndexX,
        2 => _registers.IndexY,
        _ => _registers.PairHL,
    };

    private void SetPointer(int mode, ushort value)
    {
        switch (mode)
        {
            case 1: _registers.IndexX = value; break;
            case 2: _registers.IndexY = value; break;
            default: _registers.PairHL = value; break;
        }
    }

    /// <summary>
    /// The address of the (HL) operand: HL itself, or the index register plus the displacement
    /// byte that follows the opcode.
    /// </summary>
    private ushort OperandAddress(int mode)
        => mode == 0 ? _registers.PairHL : (ushort)(GetPointer(mode) + (sbyte)Fetch());

    /// <summary>
    /// Register r of an opcode (B, C, D, E, H, L, -, A); H and L name IXH/IXL or IYH/IYL under a
    /// prefix. Code 6, the memory operand, is handled by the callers.
    /// </summary>
    private byte GetRegister(int code, int mode)
    {
        Z80Registers r = _registers;
        return code switch
        {
            0 => r.B,
            1 => r.C,
            2 => r.D,
            3 => r.E,
            4 => mode == 0 ? r.H : (byte)(GetPointer(mode) >> 8),
            5 => mode == 0 ? r.L : (byte)GetPointer(mode),
            _ => r.A,
        };
    }

    private void SetRegister(int code, int mode, byte value)
    {
        Z80Registers r = _registers;
        switch (code)
        {
            case 0: r.B = value; break;
            case 1: r.C = value; break;
            case 2: r.D = value; break;
            case 3: r.E = value; break;
            case 4:
                if (mode == 0) r.H = value;
                else SetPointer(mode, (ushort)((GetPointer(mode) & 0x00FF) | (value << 8)));
                break;
            case 5:
                if (mode == 0) r.L = value;
                else SetPointer(mode, (ushort)((GetPointer(mode) & 0xFF00) | value));
                break;
            default: r.A = value; break;
        }
    }

    /// <summary>Register pair p of an opcode: BC, DE, HL (or the index), SP.</summary>
    private ushort GetPair(int code, int mode) => code switch
    {
        0 => _registers.PairBC,
        1 => _registers.PairDE,
        2 => GetPointer(mode),
        _ => _registers.StackPointer,
    };

    private void SetPair(int code, int mode, ushort value)
    {
        switch (code)
        {
            case 0: _registers.PairBC = value; break;
            case 1: _registers.PairDE = value; break;
            case 2: SetPointer(mode, value); break;
            default: _registers.StackPointer = value; break;
        }
    }

    /// <summary>Condition cc of an opcode: NZ, Z, NC, C, PO, PE, P, M.</summary>
    private bool Condition(int code)
    {
        byte f = _registers.F;
        return code switch
        {
            0 => (f & FlagZ) == 0,
            1 => (f & FlagZ) != 0,
            2 => (f & FlagC) == 0,
            3 => (f & FlagC) != 0,
            4 => (f & FlagPV) == 0,
            5 => (f & FlagPV) != 0,
            6 => (f & FlagS) == 0,
            _ => (f & FlagS) != 0,
        };
    }

    /// <summary>
    /// The unprefixed table; under a DD or FD prefix (mode 1 or 2) HL stands for IX or IY, H and
    /// L for their halves, and (HL) for (IX+d) or (IY+d). The prefix costs four T-states and a
    /// displacement eight more, or five for LD (IX+d),n.
    /// </summary>
    private int ExecuteMain(byte opcode, int mode)
    {
        Z80Registers r = _registers;
        int x = opcode >> 6;
        int y = (opcode >> 3) & 7;
        int z = opcode & 7;
        int p = y >> 1;
        bool q = (y & 1) != 0;
        int prefix = mode == 0 ? 0 : 4;

        if (x == 1)
        {
            if (opcode == 0x76)
            {
                // HALT waits for an interrupt that never comes: it stays on itself.
                r.PC--;
                return 4;
            }

            if (z == 6)
            {
                // LD r,(HL): the destination is the plain register even under a prefix.
                ushort address = OperandAddress(mode);
                SetRegister(y, 0, Read(address));
                return 7 + prefix + (mode == 0 ? 0 : 8);
            }

            if (y == 6)
            {
                ushort address = OperandAddress(mode);
                Write(address, GetRegister(z, 0));
                return 7 + prefix + (mode == 0 ? 0 : 8);
            }

            SetRegister(y, mode, GetRegister(z, mode));
            return 4 + prefix;
        }

        if (x == 2)
        {
            if (z == 6)
            {
                Alu(y, Read(OperandAddress(mode)));
                return 7 + prefix + (mode == 0 ? 0 : 8);
            }

            Alu(y, GetRegister(z, mode));
            return 4 + prefix;
        }

        if (x == 0)
        {
            switch (z)
            {
                case 0:
                    switch (y)
                    {
                        case 0:
                            return 4 + prefix;
                        case 1:
                            (r.A, r.AltA) = (r.AltA, r.A);
                            (r.F, r.AltF) = (r.AltF, r.F);
                            return 4 + prefix;
                        case 2:
                        {
                            sbyte jump = (sbyte)Fetch();
                            r.B--;
                            if (r.B == 0) return 8 + prefix;
                            r.PC = (ushort)(r.PC + jump);
                            return 13 + prefix;
                        }
                        case 3:
                        {
                            sbyte jump = (sbyte)Fetch();
                            r.PC = (ushort)(r.PC + jump);
                            return 12 + prefix;
                        }
                        default:
                        {
                            sbyte jump = (sbyte)Fetch();
                            if (!Condition(y - 4)) return 7 + prefix;
                            r.PC = (ushort)(r.PC + jump);
                            return 12 + prefix;
                        }
                    }
                case 1:
                    if (!q)
                    {
                        SetPair(p, mode, FetchWord());
                        return 10 + prefix;
                    }
                    SetPointer(mode, AddWord(GetPointer(mode), GetPair(p, mode)));
                    return 11 + prefix;
                case 2:
                    switch (y)
                    {
                        case 0: Write(r.PairBC, r.A); return 7 + prefix;
                        case 1: r.A = Read(r.PairBC); return 7 + prefix;
                        case 2: Write(r.PairDE, r.A); return 7 + prefix;
                        case 3: r.A = Read(r.PairDE); return 7 + prefix;
                        case 4: WriteWord(FetchWord(), GetPointer(mode)); return 16 + prefix;
                        case 5: SetPointer(mode, ReadWord(FetchWord())); return 16 + prefix;
                        case 6: Write(FetchWord(), r.A); return 13 + prefix;
                        default: r.A = Read(FetchWord()); return 13 + prefix;
                    }
                case 3:
                    SetPair(p, mode, (ushort)(GetPair(p, mode) + (q ? -1 : 1)));
                    return 6 + prefix;
                case 4:
                case 5:
                {
                    bool increment = z == 4;
                    if (y == 6)
                    {
                        ushort address = OperandAddress(mode);
                        Write(address, increment ? Increment(Read(address)) : Decrement(Read(address)));
                        return 11 + prefix + (mode == 0 ? 0 : 8);
                    }

                    byte value = GetRegister(y, mode);
                    SetRegister(y, mode, increment ? Increment(value) : Decrement(value));
                    return 4 + prefix;
                }
                case 6:
                    if (y == 6)
                    {
                        ushort address = OperandAddress(mode);
                        Write(address, Fetch());
                        return 10 + prefix + (mode == 0 ? 0 : 5);
                    }

                    SetRegister(y, mode, Fetch());
                    return 7 + prefix;
                default:
                    Accumulator(y);
                    return 4 + prefix;
            }
        }

        // x == 3
        switch (z)
        {
            case 0:
                if (!Condition(y)) return 5 + prefix;
                r.PC = Pop();
                return 11 + prefix;
            case 1:
                if (!q)
                {
                    ushort value = Pop();
                    if (p == 3) r.PairAF = value;
                    else SetPair(p, mode, value);
                    return 10 + prefix;
                }
                switch (p)
                {
                    case 0:
                        r.PC = Pop();
                        return 10 + prefix;
                    case 1:
                        (r.B, r.AltB) = (r.AltB, r.B);
                        (r.C, r.AltC) = (r.AltC, r.C);
                        (r.D, r.AltD) = (r.AltD, r.D);
                        (r.E, r.AltE) = (r.AltE, r.E);
                        (r.H, r.AltH) = (r.AltH, r.H);
                        (r.L, r.AltL) = (r.AltL, r.L);
                        return 4 + prefix;
                    case 2:
                        r.PC = GetPointer(mode);
                        return 4 + prefix;
                    default:
                        r.StackPointer = GetPointer(mode);
                        return 6 + prefix;
                }
            case 2:
            {
                ushort target = FetchWord();
                if (Condition(y)) r.PC = target;
                return 10 + prefix;
            }
            case 3:
                switch (y)
                {
                    case 0:
                        r.PC = FetchWord();
                        return 10 + prefix;
                    case 2:
                        PortsSpace[Fetch()] = r.A;
                        return 11 + prefix;
                    case 3:
                        r.A = PortsSpace[Fetch()];
                        return 11 + prefix;
                    case 4:
                    {
                        ushort stacked = ReadWord(r.StackPointer);
                        WriteWord(r.StackPointer, GetPointer(mode));
                        SetPointer(mode, stacked);
                        return 19 + prefix;
                    }
                    case 5:
                        // EX DE,HL ignores any prefix.
                        (r.PairDE, r.PairHL) = (r.PairHL, r.PairDE);
                        return 4 + prefix;
                    case 6:
                        r.Iff1 = r.Iff2 = false;
                        return 4 + prefix;
                    default:
                        r.Iff1 = r.Iff2 = true;
                        return 4 + prefix;
                }
            case 4:
            {
                ushort target = FetchWord();
                if (!Condition(y)) return 10 + prefix;
                Push(r.PC);
                r.PC = target;
                return 17 + prefix;
            }
            case 5:
                if (!q)
                {
                    Push(p == 3 ? r.PairAF : GetPair(p, mode));
                    return 11 + prefix;
                }
                if (p == 0)
                {
                    ushort target = FetchWord();
                    Push(r.PC);
                    r.PC = target;
                    return 17 + prefix;
                }
                // The remaining prefixes never reach this table.
                return 4 + prefix;
            case 6:
                Alu(y, Fetch());
                return 7 + prefix;
            default:
                Push(r.PC);
                r.PC = (ushort)(y * 8);
                return 11 + prefix;
        }
    }

    /// <summary>ADD, ADC, SUB, SBC, AND, XOR, OR or CP of the accumulator with a value.</summary>
    private void Alu(int operation, byte value)
    {
        Z80Registers r = _registers;
        int a = r.A;
        switch (operation)
        {
            case 0:
            case 1:
            {
                int carry = operation == 1 ? r.F & FlagC : 0;
                int result = a + value + carry;
                r.F = (byte)(Sz[result & 0xFF] | ((a ^ value ^ result) & FlagH)
                    | (((a ^ result) & (value ^ result) & 0x80) >> 5) | (result >> 8));
                r.A = (byte)result;
                break;
            }
            case 2:
            case 3:
            case 7:
            {
                int carry = operation == 3 ? r.F & FlagC : 0;
                int result = a - value - carry;
                byte flags = (byte)(Sz[result & 0xFF] | FlagN | ((a ^ value ^ result) & FlagH)
                    | (((a ^ value) & (a ^ result) & 0x80) >> 5) | ((result >> 8) & FlagC));
                if (operation == 7)
                {
                    // CP takes the undocumented bits 3 and 5 from the operand, and keeps A.
                    r.F = (byte)((flags & ~0x28) | (value & 0x28));
                }
                else
                {
                    r.F = flags;
                    r.A = (byte)result;
                }
                break;
            }
            case 4:
                r.A = (byte)(a & value);
                r.F = (byte)(Szp[r.A] | FlagH);
                break;
            case 5:
                r.A = (byte)(a ^ value);
                r.F = Szp[r.A];
                break;
            default:
                r.A = (byte)(a | value);
                r.F = Szp[r.A];
                break;
        }
    }

    private byte Increment(byte value)
    {
        byte result = (byte)(value + 1);
        _registers.F = (byte)((_registers.F & FlagC) | Sz[result] | ((value & 0x0F) == 0x0F ? FlagH : 0)
            | (value == 0x7F ? FlagPV : 0));
        return result;
    }

    private byte Decrement(byte value)
    {
        byte result = (byte)(value - 1);
        _registers.F = (byte)((_registers.F & FlagC) | FlagN | Sz[result] | ((value & 0x0F) == 0 ? FlagH : 0)
            | (value == 0x80 ? FlagPV : 0));
        return result;
    }

    /// <summary>ADD HL,rr: only H and C change, with N cleared; S, Z and P/V stay.</summary>
    private ushort AddWord(ushort left, ushort right)
    {
        int result = left + right;
        _registers.F = (byte)((_registers.F & (FlagS | FlagZ | FlagPV)) | (((left ^ right ^ result) >> 8) & FlagH)
            | ((result >> 8) & 0x28) | (result >> 16));
        return (ushort)result;
    }

    /// <summary>RLCA, RRCA, RLA, RRA, DAA, CPL, SCF and CCF.</summary>
    private void Accumulator(int operation)
    {
        Z80Registers r = _registers;
        int a = r.A;
        byte kept = (byte)(r.F & (FlagS | FlagZ | FlagPV));
        switch (operation)
        {
            case 0:
                r.A = (byte)((a << 1) | (a >> 7));
                r.F = (byte)(kept | (r.A & 0x28) | (a >> 7));
                break;
            case 1:
                r.A = (byte)((a >> 1) | (a << 7));
                r.F = (byte)(kept | (r.A & 0x28) | (a & 1));
                break;
            case 2:
                r.A = (byte)((a << 1) | (r.F & FlagC));
                r.F = (byte)(kept | (r.A & 0x28) | (a >> 7));
                break;
            case 3:
                r.A = (byte)((a >> 1) | ((r.F & FlagC) << 7));
                r.F = (byte)(kept | (r.A & 0x28) | (a & 1));
                break;
            case 4:
                DecimalAdjust();
                break;
            case 5:
                r.A = (byte)~a;
                r.F = (byte)((r.F & (FlagS | FlagZ | FlagPV | FlagC)) | FlagH | FlagN | (r.A & 0x28));
                break;
            case 6:
                r.F = (byte)(kept | (a & 0x28) | FlagC);
                break;
            default:
                // CCF: H takes the old carry, which is then inverted.
                r.F = (byte)(kept | (a & 0x28) | ((r.F & FlagC) != 0 ? FlagH : FlagC));
                break;
        }
    }

    /// <summary>
    /// DAA: corrects A after a BCD addition or subtraction, from the H, N and C flags left by it.
    /// </summary>
    private void DecimalAdjust()
    {
        Z80Registers r = _registers;
        int a = r.A;
        bool subtract = (r.F & FlagN) != 0;
        bool carry = (r.F & FlagC) != 0;
        bool half = (r.F & FlagH) != 0;
        int correction = 0;
        if (half || (a & 0x0F) > 9)
        {
            correction = 0x06;
        }

        if (carry || a > 0x99)
        {
            correction |= 0x60;
            carry = true;
        }

        bool halfOut = subtract ? half && (a & 0x0F) < 6 : (a & 0x0F) > 9;
        a = (subtract ? a - correction : a + correction) & 0xFF;
        r.A = (byte)a;
        r.F = (byte)(Szp[a] | (subtract ? FlagN : 0) | (halfOut ? FlagH : 0) | (carry ? FlagC : 0));
    }

    /// <summary>The CB table on registers and (HL).</summary>
    private int ExecuteBitGroup()
    {
        byte opcode = FetchOpcode();
        int z = opcode & 7;
        if (z == 6)
        {
            ushort address = _registers.PairHL;
            byte? result = BitOperation(opcode, Read(address));
            if (result is not { } value) return 12;
            Write(address, value);
            return 15;
        }

        byte? changed = BitOperation(opcode, GetRegister(z, 0));
        if (changed is { } written) SetRegister(z, 0, written);
        return 8;
    }

    /// <summary>
    /// DD CB d op and FD CB d op: the operation on (IX+d) or (IY+d); a register named in the
    /// opcode also receives the result, as the chip does.
    /// </summary>
    private int ExecuteIndexedBitGroup(int mode)
    {
        ushort address = (ushort)(GetPointer(mode) + (sbyte)Fetch());
        byte opcode = Fetch();
        byte? result = BitOperation(opcode, Read(address));
        if (result is not { } value) return 20;
        Write(address, value);
        int z = opcode & 7;
        if (z != 6) SetRegister(z, 0, value);
        return 23;
    }

    /// <summary>
    /// The rotation, shift, BIT, RES or SET that a CB opcode names; null for BIT, which only sets
    /// flags.
    /// </summary>
    private byte? BitOperation(byte opcode, byte value)
    {
        Z80Registers r = _registers;
        int x = opcode >> 6;
        int y = (opcode >> 3) & 7;
        switch (x)
        {
            case 1:
            {
                bool set = (value & (1 << y)) != 0;
                r.F = (byte)((r.F & FlagC) | FlagH | (value & 0x28) | (set ? 0 : FlagZ | FlagPV)
                    | (set && y == 7 ? FlagS : 0));
                return null;
            }
            case 2:
                return (byte)(value & ~(1 << y));
            case 3:
                return (byte)(value | (1 << y));
        }

        int carryIn = r.F & FlagC;
        int result;
        int carryOut;
        switch (y)
        {
            case 0: result = (value << 1) | (value >> 7); carryOut = value >> 7; break;
            case 1: result = (value >> 1) | (value << 7); carryOut = value & 1; break;
            case 2: result = (value << 1) | carryIn; carryOut = value >> 7; break;
            case 3: result = (value >> 1) | (carryIn << 7); carryOut = value & 1; break;
            case 4: result = value << 1; carryOut = value >> 7; break;
            case 5: result = (value >> 1) | (value & 0x80); carryOut = value & 1; break;
            case 6: result = (value << 1) | 1; carryOut = value >> 7; break;
            default: result = value >> 1; carryOut = value & 1; break;
        }

        byte output = (byte)result;
        r.F = (byte)(Szp[output] | carryOut);
        return output;
    }

    /// <summary>
    /// A DD or FD prefix: the next opcode runs with HL replaced by IX or IY. Another prefix after
    /// it makes this one a four T-state no-op.
    /// </summary>
    private int ExecuteIndexed(int mode)
    {
        byte opcode = FetchOpcode();
        if (opcode == 0xCB)
        {
            return ExecuteIndexedBitGroup(mode);
        }

        if (opcode is 0xDD or 0xFD or 0xED)
        {
            _registers.PC--;
            return 4;
        }

        return ExecuteMain(opcode, mode);
    }

    /// <summary>The ED table; its undefined opcodes are eight T-state no-ops.</summary>
    private int ExecuteExtended()
    {
        Z80Registers r = _registers;
        byte opcode = FetchOpcode();
        int x = opcode >> 6;
        int y = (opcode >> 3) & 7;
        int z = opcode & 7;
        int p = y >> 1;
        bool q = (y & 1) != 0;

        if (x == 2 && z <= 3 && y >= 4)
        {
            return BlockInstruction(y, z);
        }

        if (x != 1)
        {
            return 8;
        }

        switch (z)
        {
            case 0:
            {
                byte value = PortsSpace[r.C];
                if (y != 6) SetRegister(y, 0, value);
                r.F = (byte)((r.F & FlagC) | Szp[value]);
                return 12;
            }
            case 1:
                PortsSpace[r.C] = y == 6 ? (byte)0 : GetRegister(y, 0);
                return 12;
            case 2:
            {
                int hl = r.PairHL;
                int value = GetPair(p, 0);
                int carry = r.F & FlagC;
                int result = q ? hl + value + carry : hl - value - carry;
                bool overflow = q
                    ? ((hl ^ result) & (value ^ result) & 0x8000) != 0
                    : ((hl ^ value) & (hl ^ result) & 0x8000) != 0;
                r.PairHL = (ushort)result;
                r.F = (byte)(((result >> 8) & 0xA8) | ((result & 0xFFFF) == 0 ? FlagZ : 0)
                    | (((hl ^ value ^ result) >> 8) & FlagH) | (overflow ? FlagPV : 0)
                    | (q ? 0 : FlagN) | ((result >> 16) & FlagC));
                return 15;
            }
            case 3:
            {
                ushort address = FetchWord();
                if (q) SetPair(p, 0, ReadWord(address));
                else WriteWord(address, GetPair(p, 0));
                return 20;
            }
            case 4:
            {
                byte value = r.A;
                r.A = 0;
                Alu(2, value);
                return 8;
            }
            case 5:
                // RETN and RETI both return; RETN also restores IFF1 from IFF2.
                r.PC = Pop();
                r.Iff1 = r.Iff2;
                return 14;
            case 6:
                r.InterruptMode = y switch { 2 or 6 => 1, 3 or 7 => 2, _ => 0 };
                return 8;
            default:
                return ExecuteSpecial(y);
        }
    }

    /// <summary>LD I,A, LD R,A, LD A,I, LD A,R, RRD and RLD.</summary>
    private int ExecuteSpecial(int operation)
    {
        Z80Registers r = _registers;
        switch (operation)
        {
            case 0:
                r.I = r.A;
                return 9;
            case 1:
                r.R = r.A;
                return 9;
            case 2:
            case 3:
                r.A = operation == 2 ? r.I : r.R;
                r.F = (byte)((r.F & FlagC) | Sz[r.A] | (r.Iff2 ? FlagPV : 0));
                return 9;
            case 4:
            case 5:
            {
                ushort address = r.PairHL;
                int memory = Read(address);
                int a = r.A;
                if (operation == 4)
                {
                    // RRD: the low nibble of (HL) goes to A, A's low nibble to the top of (HL).
                    Write(address, (byte)((a << 4) | (memory >> 4)));
                    r.A = (byte)((a & 0xF0) | (memory & 0x0F));
                }
                else
                {
                    Write(address, (byte)((memory << 4) | (a & 0x0F)));
                    r.A = (byte)((a & 0xF0) | (memory >> 4));
                }
                r.F = (byte)((r.F & FlagC) | Szp[r.A]);
                return 18;
            }
            default:
                return 8;
        }
    }

    /// <summary>
    /// LDI, CPI, INI, OUTI and their decrementing and repeating forms. A repeat that goes on
    /// steps PC back onto itself and costs 21 T-states instead of 16.
    /// </summary>
    private int BlockInstruction(int y, int z)
    {
        Z80Registers r = _registers;
        int step = (y & 1) == 0 ? 1 : -1;
        bool repeat = y >= 6;
        bool again;
        switch (z)
        {
            case 0:
            {
                byte value = Read(r.PairHL);
                Write(r.PairDE, value);
                r.PairHL = (ushort)(r.PairHL + step);
                r.PairDE = (ushort)(r.PairDE + step);
                r.PairBC--;
                r.F = (byte)((r.F & (FlagS | FlagZ | FlagC)) | (r.PairBC != 0 ? FlagPV : 0));
                again = r.PairBC != 0;
                break;
            }
            case 1:
            {
                byte value = Read(r.PairHL);
                int result = r.A - value;
                r.PairHL = (ushort)(r.PairHL + step);
                r.PairBC--;
                r.F = (byte)((r.F & FlagC) | FlagN | (Sz[result & 0xFF] & (FlagS | FlagZ))
                    | ((r.A ^ value ^ result) & FlagH) | (r.PairBC != 0 ? FlagPV : 0));
                again = r.PairBC != 0 && result != 0;
                break;
            }
            case 2:
            {
                Write(r.PairHL, PortsSpace[r.C]);
                r.PairHL = (ushort)(r.PairHL + step);
                r.B--;
                r.F = (byte)((r.F & FlagC) | FlagN | Sz[r.B]);
                again = r.B != 0;
                break;
            }
            default:
            {
                byte value = Read(r.PairHL);
                r.B--;
                PortsSpace[r.C] = value;
                r.PairHL = (ushort)(r.PairHL + step);
                r.F = (byte)((r.F & FlagC) | FlagN | Sz[r.B]);
                again = r.B != 0;
                break;
            }
        }

        if (repeat && again)
        {
            r.PC -= 2;
            return 21;
        }

        return 16;
    }

    /// <summary>The register file; pairs are kept as their two halves.</summary>
    private sealed class Z80Registers : IZ80Registers
    {
        public byte A, F, B, C, D, E, H, L;
        public byte AltA, AltF, AltB, AltC, AltD, AltE, AltH, AltL;
        public byte I, R;
        public ushort IndexX, IndexY, StackPointer;
        public bool Iff1, Iff2;
        public int InterruptMode;

        public ushort PC { get; set; }

        public ushort PairAF
        {
            get => (ushort)((A << 8) | F);
            set { A = (byte)(value >> 8); F = (byte)value; }
        }

        public ushort PairBC
        {
            get => (ushort)((B << 8) | C);
            set { B = (byte)(value >> 8); C = (byte)value; }
        }

        public ushort PairDE
        {
            get => (ushort)((D << 8) | E);
            set { D = (byte)(value >> 8); E = (byte)value; }
        }

        public ushort PairHL
        {
            get => (ushort)((H << 8) | L);
            set { H = (byte)(value >> 8); L = (byte)value; }
        }

        byte IZ80Registers.A { get => A; set => A = value; }
        byte IZ80Registers.B { get => B; set => B = value; }
        byte IZ80Registers.C { get => C; set => C = value; }
        byte IZ80Registers.E { get => E; set => E = value; }
        byte IZ80Registers.H { get => H; set => H = value; }
        short IZ80Registers.BC { get => (short)PairBC; set => PairBC = (ushort)value; }
        short IZ80Registers.DE { get => (short)PairDE; set => PairDE = (ushort)value; }
        short IZ80Registers.HL { get => (short)PairHL; set => PairHL = (ushort)value; }
        short IZ80Registers.IX { get => (short)IndexX; set => IndexX = (ushort)value; }
        short IZ80Registers.SP { get => (short)StackPointer; set => StackPointer = (ushort)value; }
    }
}
