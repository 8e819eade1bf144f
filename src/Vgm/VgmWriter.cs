namespace Garmetix.MsxAudio.Vgm;

public static class VgmWriter
{
    /// <summary>
    /// Events must be in ascending sample order; a backward step writes no wait. A loop longer
    /// than zero goes into the header, its offset pointing at the stream exactly at the loop's
    /// start sample.
    /// </summary>
    public static byte[] Write(VgmFile vgm, int totalSamples = 0, double? loopStartSeconds = null, double? loopSeconds = null)
    {
        ArgumentNullException.ThrowIfNull(vgm);
        using MemoryStream stream = new();
        long previous = 0;
        long loopSample = loopStartSeconds is { } loopStart && loopSeconds > 0 ? (long)Math.Round(loopStart * 44100.0) : -1;
        long loopOffset = -1;

        void WaitUntil(long sample)
        {
            long delay = sample - previous;
            // Long gaps are split into 0x61 waits of at most 65535 samples, e.g. 70000 becomes
            // 65535 + 4465.
            while (delay > 0)
            {
                int samples = (int)Math.Min(delay, 65535);
                stream.WriteByte(0x61);
                stream.WriteByte((byte)(samples & 0xff));
                stream.WriteByte((byte)(samples >> 8 & 0xff));
                delay -= samples;
            }
        }

        // A wait that spans the loop's start is split there, so the loop offset lands on it.
        void MarkLoop(long sample)
        {
            if (loopOffset >= 0 || loopSample < 0 || sample < loopSample) return;
            WaitUntil(loopSample);
            previous = loopSample;
            loopOffset = stream.Position;
        }

        foreach (VgmEvent item in vgm.Events)
        {
            MarkLoop(item.Sample);
            WaitUntil(item.Sample);
            previous = item.Sample;
            // Every non-Psg event is written as 0xd2 with three operands.
            if (item.Kind == VgmEventKind.Psg)
            {
                stream.WriteByte(0xa0);
                stream.WriteByte(item.P0);
                stream.WriteByte(item.P1);
            }
            else
            {
                stream.WriteByte(0xd2);
                stream.WriteByte(item.P0);
                stream.WriteByte(item.P1);
                stream.WriteByte(item.P2);
            }
        }
        MarkLoop(long.MaxValue);
        stream.WriteByte(0x66);
        byte[] body = stream.ToArray();
        // The header is always 256 bytes. The stored offset of 204 is relative to 0x34, giving
        // 0x34 + 204 = 256.
        byte[] result = new byte[256 + body.Length];
        result[0] = (byte)'V'; result[1] = (byte)'g'; result[2] = (byte)'m'; result[3] = (byte)' ';
        // The end-of-file offset is relative to its own field at 0x04.
        WriteU32(result, 4, (uint)(result.Length - 4));
        // Version 1.61 is at least 1.51, so Parse honours the clock written at 0x74.
        WriteU32(result, 8, 0x161);
        // The total comes from the argument, then the file's total, then the last event time.
        WriteU32(result, 24, (uint)(totalSamples > 0 ? totalSamples : (vgm.TotalSamples > 0 ? vgm.TotalSamples : previous)));
        if (loopOffset >= 0)
        {
            // The loop offset is relative to its own field at 0x1C, like the data offset.
            WriteU32(result, 0x1C, (uint)(256 + loopOffset - 0x1C));
            WriteU32(result, 0x20, (uint)Math.Round(loopSeconds!.Value * 44100.0));
        }
        WriteU32(result, 52, 256 - 52);
        WriteU32(result, 0x74, (uint)Math.Round(vgm.AyClock));
        // Players take the 0xd2 writes only with the SCC's clock set at 0x9C.
        if (vgm.Events.Any(e => e.Kind != VgmEventKind.Psg))
        {
            WriteU32(result, 0x9C, (uint)Math.Round(Mixing.MsxSoundRenderer.SccClock));
        }
        Buffer.BlockCopy(body, 0, result, 256, body.Length);
        return result;
    }

    private static void WriteU32(byte[] data, int offset, uint value)
    {
        data[offset] = (byte)(value & 0xff);
        data[offset + 1] = (byte)(value >> 8 & 0xff);
        data[offset + 2] = (byte)(value >> 16 & 0xff);
        data[offset + 3] = (byte)(value >> 24 & 0xff);
    }
}
