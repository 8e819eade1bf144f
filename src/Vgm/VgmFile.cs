/*
 * Parses VGM byte streams into a flat list of timestamped PSG (`0xa0`) and SCC (`0xd2`) register
 * writes, together with the AY clock, total length and loop. Every time is counted in samples at
 * 44100 Hz. Waits advance a running sample counter, and other commands are skipped using their
 * size. Instances come from `Load`/`Parse` or `FromEvents`, and `SetLoop` can replace the loop
 * afterwards.
 */
namespace Garmetix.MsxAudio.Vgm;

/// <summary>
/// `Sample` is the absolute sample position of a write; `P0` to `P2` hold the command's operand
/// bytes in order, with `P2` set to 0 for PSG writes.
/// </summary>
public readonly struct VgmEvent
{
    public VgmEvent(long sample, VgmEventKind kind, byte p0, byte p1, byte p2)
    {
        Sample = sample; Kind = kind; P0 = p0; P1 = p1; P2 = p2;
    }

    public long Sample { get; }
    public VgmEventKind Kind { get; }
    public byte P0 { get; }
    public byte P1 { get; }
    public byte P2 { get; }
}

/// <summary>VGM document with the source clock and ordered event stream.</summary>
public sealed class VgmFile
{
    private VgmFile(string name, double ayClock, long totalSamples, VgmEvent[] events)
    {
        Name = name; AyClock = ayClock; TotalSamples = totalSamples; Events = events;
    }

    public string Name { get; }
    public double AyClock { get; }
    public long TotalSamples { get; private set; }
    public IReadOnlyList<VgmEvent> Events { get; }
    /// <summary>
    /// -1 means no loop; `HasLoop` also needs a positive duration.
    /// </summary>
    public long LoopSample { get; private set; } = -1;
    public long LoopDuration { get; private set; }
    public bool HasLoop => LoopSample >= 0 && LoopDuration > 0;
    public double LoopStartSeconds => LoopSample / 44100.0;
    public double LoopSeconds => LoopDuration / 44100.0;
    public double TotalSeconds => TotalSamples / 44100.0;

    public void SetLoop(double startSeconds, double durationSeconds)
    {
        // Rounds to the nearest sample, e.g. 1.5 s gives 66150; a negative start makes `HasLoop`
        // false.
        LoopSample = (long)Math.Round(startSeconds * 44100.0);
        LoopDuration = (long)Math.Round(durationSeconds * 44100.0);
    }

    public static VgmFile Load(string path)
    {
        return Parse(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));
    }

    public static VgmFile FromEvents(IEnumerable<VgmEvent> events, long totalSamples,
                                     double ayClock = 1789772.5,
                                     string name = "capture")
    {
        ArgumentNullException.ThrowIfNull(events);
        // The events are copied into a new array in the given order; they are not sorted.
        return new(name, ayClock, totalSamples, [.. events]);
    }

    public static VgmFile Parse(byte[] data, string name = "vgm")
    {
        // A header needs at least 0x40 bytes and the `Vgm ` magic.
        if (data.Length < 0x40 || data[0] != 'V' || data[1] != 'g' || data[2] != 'm' || data[3] != ' ')
        {
            throw new InvalidDataException(name + ": not a VGM file.");
        }
        uint version = ReadU32(data, 8);
        long totalSamples = ReadU32(data, 24);
        double ayClock = 0;
        // The AY clock field at 0x74 exists only from version 1.51 on; if it is absent or zero,
        // the default clock is used.
        if (version >= 0x151 && data.Length >= 0x78)
        {
            ayClock = ReadU32(data, 0x74);
        }
        if (ayClock <= 0) ayClock = 1789772.5;
        uint dataOffset = ReadU32(data, 0x34);
        // The data offset is relative to its field at 0x34, e.g. 0xCC gives 0x100; zero means the
        // stream starts at 0x40.
        int start = dataOffset != 0 ? 0x34 + (int)dataOffset : 0x40;
        List<VgmEvent> events = new(data.Length / 8);
        long sample = 0;
        // The loop offset is relative to its own field at 0x1C; zero means the file has no loop.
        uint loopOffset = ReadU32(data, 0x1C);
        // With no loop, `long.MaxValue` keeps the loop check from ever firing.
        long loopByte = loopOffset != 0 ? 0x1C + (long)loopOffset : long.MaxValue;
        long loopSample = -1;
        while (start < data.Length)
        {
            // The loop starts at the position the stream has reached at the loop offset's byte.
            if (loopSample < 0 && start >= loopByte) loopSample = sample;
            byte cmd = data[start];
            // `0x66` marks the end of the stream.
            if (cmd == 0x66) break;
            if (cmd == 0xa0)
            {
                events.Add(new(sample, VgmEventKind.Psg, data[start + 1], data[start + 2], 0));
                start += 3;
            }
            else if (cmd == 0xd2)
            {
                events.Add(new(sample, VgmEventKind.Scc, data[start + 1], data[start + 2], data[start + 3]));
                start += 4;
            }
            else if (cmd == 0x61)
            {
                // A 16-bit little-endian wait, e.g. bytes 0x44 0xAC add 44100 samples (one
                // second).
                sample += data[start + 1] | data[start + 2] << 8;
                start += 3;
            }
            else if (cmd == 0x62 || cmd == 0x63)
            {
                // Fixed waits of 735 samples (1/60 s) or 882 samples (1/50 s).
                sample += cmd == 0x62 ? 735 : 882;
                start++;
            }
            else if (cmd == 0x67)
            {
                // A data block: 0x67 0x66, a type byte and a 32-bit size, then that many bytes.
                start = (int)Math.Min(data.Length, start + 7L + ReadU32(data, start + 3));
            }
            else if (cmd is >= 0x70 and <= 0x7f)
            {
                // The low nibble plus one gives the wait, e.g. `0x73` waits 4 samples.
                sample += (cmd & 0x0f) + 1;
                start++;
            }
            else
            {
                // Commands that are not decoded are skipped by their `CommandSize` length.
                start += CommandSize(cmd);
            }
        }
        VgmFile vgm = new(name, ayClock, totalSamples, events.ToArray());
        // The loop length is read from 0x20 only when the stream actually reached the loop
        // offset's byte.
        if (loopSample >= 0)
        {
            vgm.LoopSample = loopSample;
            vgm.LoopDuration = ReadU32(data, 0x20);
        }
        // When the header gives no total, the total falls back to the accumulated wait time.
        if (totalSamples <= 0 && events.Count > 0)
            vgm.TotalSamples = sample;
        return vgm;
    }

    /// <summary>
    /// Returns the command's full length including the command byte. The arms for 0x92 to 0x94 come
    /// first because the first matching arm wins over the 0x90–0x95 range; unknown commands count
    /// as one byte.
    /// </summary>
    private static int CommandSize(byte cmd)
    {
        return cmd switch
        {
            >= 0x30 and <= 0x3f => 2,
            >= 0x40 and <= 0x4e => 3,
            0x4f => 2,
            0x50 => 2,
            >= 0x51 and <= 0x5f => 3,
            0x92 => 6,
            0x93 => 11,
            0x94 => 2,
            >= 0x90 and <= 0x95 => 5,
            >= 0xa0 and <= 0xbf => 3,
            >= 0xc0 and <= 0xdf => 4,
            >= 0xe0 and <= 0xff => 5,
            _ => 1,
        };
    }

    /// <summary>
    /// Reads a little-endian value; it needs four bytes from `offset` on.
    /// </summary>
    private static uint ReadU32(byte[] d, int offset)
    {
        return (uint)d[offset] | (uint)d[offset + 1] << 8 |
               (uint)d[offset + 2] << 16 | (uint)d[offset + 3] << 24;
    }
}
