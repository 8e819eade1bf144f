namespace Garmetix.MsxAudio.Tests;

/// <summary>
/// A 16 KB cartridge assembled here: its INIT installs an H.TIMI hook that plays the current
/// sequence on PSG channel A through OUT (0xA0)/(0xA1), a note every six frames with its mixer
/// and volume, then idles in
/// a HALT loop. The sound routine takes the id in A: 1 and 2 are looping
/// tunes of 48 notes (4.8 s), 3 to 8 are effects of six notes, and any other id stops. INIT starts
/// tune 1; holding the trigger (space or joystick button A) switches to tune 2.
/// </summary>
internal static class TestCartridge
{
    /// <summary>Where the sound routine lies.</summary>
    public const ushort SoundRoutine = 0x4100;

    public static byte[] Build()
    {
        Assembler code = new();
        code.Emit((byte)'A', (byte)'B');
        code.Word("init");
        code.Org(0x4010);
        code.Label("init");
        code.Emit(0xF3, 0x3E, 0xC3, 0x32, 0x9F, 0xFD);          // DI; LD A,0C3h; LD (H.TIMI),A
        code.Emit(0x21); code.Word("tick");                      // LD HL,tick
        code.Emit(0x22, 0xA0, 0xFD);                             // LD (H.TIMI+1),HL
        code.Emit(0x3E, 0x07, 0xD3, 0xA0, 0x3E, 0xBE, 0xD3, 0xA1); // mixer: tone A only
        code.Emit(0x3E, 0x01, 0xCD); code.Word("sound");         // LD A,1; CALL sound
        code.Emit(0xFB);                                         // EI
        code.Label("idle");
        code.Emit(0x76); code.Relative(0x18, "idle");            // HALT; JR idle
        code.Label("tick");
        code.Emit(0xAF, 0xCD, 0xD8, 0x00, 0xB7);                 // XOR A; CALL GTTRIG; OR A
        code.Relative(0x20, "key");
        code.Emit(0x3E, 0x01, 0xCD, 0xD8, 0x00, 0xB7);           // LD A,1; CALL GTTRIG; OR A
        code.Relative(0x28, "play");
        code.Label("key");
        code.Emit(0x3A, 0x06, 0xE0, 0xFE, 0x02);                 // LD A,(current); CP 2
        code.Relative(0x28, "play");
        code.Emit(0x3E, 0x02, 0xCD); code.Word("sound");         // LD A,2; CALL sound
        code.Label("play");
        code.Emit(0x2A, 0x02, 0xE0, 0x7C, 0xB5, 0xC8);           // LD HL,(position); LD A,H; OR L; RET Z
        code.Emit(0x21, 0x04, 0xE0, 0x35, 0xC0, 0x36, 0x06);     // DEC (countdown); RET NZ; LD (HL),6
        code.Emit(0x2A, 0x02, 0xE0);                             // LD HL,(position)
        code.Label("next");
        code.Emit(0x5E, 0x23, 0x56, 0x23, 0x7A, 0xFE, 0xFF);     // LD E,(HL); INC HL; LD D,(HL); INC HL; LD A,D; CP 0FFh
        code.Relative(0x20, "notLoop");
        code.Emit(0x2A, 0x00, 0xE0);                             // LD HL,(start)
        code.Relative(0x18, "next");
        code.Label("notLoop");
        code.Emit(0xFE, 0xFE);                                   // CP 0FEh
        code.Relative(0x20, "note");
        code.Emit(0x3E, 0x08, 0xD3, 0xA0, 0xAF, 0xD3, 0xA1);     // volume A = 0
        code.Emit(0x21, 0x00, 0x00, 0x22, 0x02, 0xE0, 0xC9);     // position = 0; RET
        code.Label("note");
        code.Emit(0x22, 0x02, 0xE0);                             // LD (position),HL
        code.Emit(0xAF, 0xD3, 0xA0, 0x7B, 0xD3, 0xA1);           // register 0 = E
        code.Emit(0x3E, 0x01, 0xD3, 0xA0, 0x7A, 0xD3, 0xA1);     // register 1 = D
        code.Emit(0x3E, 0x07, 0xD3, 0xA0, 0x3E, 0xBE, 0xD3, 0xA1); // mixer: tone A only
        code.Emit(0x3E, 0x08, 0xD3, 0xA0, 0x3E, 0x0F, 0xD3, 0xA1, 0xC9); // volume A = 15; RET
        code.Org(SoundRoutine);
        code.Label("sound");
        code.Emit(0xFE, 0x09, 0x38, 0x01, 0xAF);                 // CP 9; JR C,+1; XOR A
        code.Emit(0x32, 0x06, 0xE0);                             // LD (current),A
        code.Emit(0x87, 0x5F, 0x16, 0x00, 0x21); code.Word("table"); // DE = id × 2; LD HL,table
        code.Emit(0x19, 0x5E, 0x23, 0x56);                       // ADD HL,DE; LD E,(HL); INC HL; LD D,(HL)
        code.Emit(0xED, 0x53, 0x00, 0xE0, 0xED, 0x53, 0x02, 0xE0); // start = position = DE
        code.Emit(0x3E, 0x01, 0x32, 0x04, 0xE0);                 // countdown = 1
        code.Emit(0x7A, 0xB3, 0x3E, 0x0F, 0x20, 0x01, 0xAF, 0x47); // B = DE != 0 ? 15 : 0
        code.Emit(0x3E, 0x08, 0xD3, 0xA0, 0x78, 0xD3, 0xA1, 0xC9); // volume A = B; RET
        code.Org(0x4200);
        code.Label("table");
        code.Emit(0x00, 0x00);
        for (int id = 1; id <= 8; id++)
        {
            code.Word($"sequence{id}");
        }

        for (int id = 1; id <= 8; id++)
        {
            code.Label($"sequence{id}");
            int notes = id <= 2 ? 48 : 6;
            for (int note = 0; note < notes; note++)
            {
                int period = id switch
                {
                    1 => 0x100 + note * 37 % 48 * 8,
                    2 => 0x080 + note * 29 % 48 * 5,
                    _ => 0x200 + id * 0x30 - note * 0x20,
                };
                code.Emit((byte)period, (byte)(period >> 8));
            }

            code.Emit(id <= 2 ? (byte)0xFF : (byte)0xFE, id <= 2 ? (byte)0xFF : (byte)0xFE);
        }

        return code.Image(0x4000);
    }

    /// <summary>Bytes from 0x4000 on, with labels resolved once everything is placed.</summary>
    private sealed class Assembler
    {
        private readonly List<byte> _bytes = [];
        private readonly Dictionary<string, int> _labels = [];
        private readonly List<(int At, string Label, bool Relative)> _fixups = [];

        private int Address => 0x4000 + _bytes.Count;

        public void Emit(params byte[] bytes) => _bytes.AddRange(bytes);

        public void Label(string name) => _labels[name] = Address;

        public void Org(int address)
        {
            while (Address < address)
            {
                _bytes.Add(0xFF);
            }
        }

        public void Word(string label)
        {
            _fixups.Add((_bytes.Count, label, false));
            Emit(0, 0);
        }

        public void Relative(byte opcode, string label)
        {
            Emit(opcode);
            _fixups.Add((_bytes.Count, label, true));
            Emit(0);
        }

        public byte[] Image(int size)
        {
            byte[] image = new byte[size];
            Array.Fill(image, (byte)0xFF);
            _bytes.CopyTo(image);
            foreach ((int at, string label, bool relative) in _fixups)
            {
                int target = _labels[label];
                if (relative)
                {
                    image[at] = (byte)(target - (0x4000 + at + 1));
                }
                else
                {
                    image[at] = (byte)target;
                    image[at + 1] = (byte)(target >> 8);
                }
            }

            return image;
        }
    }
}
