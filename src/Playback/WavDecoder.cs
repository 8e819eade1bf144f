namespace Garmetix.MsxAudio.Playback;

/// <summary>Decodes a WAV (PCM 8/16/24/32-bit or float 32-bit; mono/multi-channel) to stereo float in [-1,1].</summary>
public static class WavDecoder
{
    /// <summary>Decodes the bytes of a WAV into stereo float (mono is duplicated).</summary>
    public static DecodedWav Decode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Anything shorter than 44 bytes or not starting with "RIFF" is rejected before any chunk
        // is read.
        if (data.Length < 44 || data[0] != 'R' || data[1] != 'I' || data[2] != 'F' || data[3] != 'F')
            throw new InvalidDataException("invalid WAV (no RIFF header).");
        // These defaults (16-bit PCM mono at 44100 Hz) apply when no "fmt " chunk comes before
        // "data".
        int format = 1, channels = 1, sampleRate = 44100, bits = 16, blockAlign = 2;
        // The chunk scan starts after the 12-byte RIFF header, which holds the id, the size and
        // the form type.
        int p = 12;
        while (p + 8 <= data.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(data, p, 4);
            int size = BitConverter.ToInt32(data, p + 4);
            if (id == "fmt ")
            {
                // The 16-byte fmt body must fit inside the buffer: 8 header bytes + 16 = p + 24.
                if (size < 16 || p + 24 > data.Length)
                    throw new InvalidDataException("invalid WAV ('fmt ' chunk too short).");
                format = BitConverter.ToInt16(data, p + 8);
                channels = BitConverter.ToInt16(data, p + 10);
                sampleRate = BitConverter.ToInt32(data, p + 12);
                blockAlign = BitConverter.ToInt16(data, p + 20);
                bits = BitConverter.ToInt16(data, p + 22);
                // The extensible format (0xFFFE, read here as -2) names the real one in the first
                // two bytes of its sub-format GUID, 24 bytes into the chunk.
                if (format == -2 && size >= 26 && p + 34 <= data.Length)
                    format = BitConverter.ToInt16(data, p + 32);
            }
            else if (id == "data")
            {
                if (channels <= 0)
                    throw new InvalidDataException("invalid WAV (channel count).");
                // A depth that is not a whole number of bytes is read in the bytes that hold it, so
                // 12 bits take two and depths below 8 one.
                int bytesPerSample = Math.Max(1, (bits + 7) / 8);
                if (blockAlign <= 0) blockAlign = bytesPerSample * channels;
                int available = data.Length - (p + 8);
                // Declared sizes that are negative or run past the end are cut to the bytes
                // actually present.
                if (size < 0 || size > available) size = available;
                // Whole frames only. For example, 1000 bytes of 16-bit stereo with blockAlign 4
                // gives min(250, 250) = 250 frames.
                long frames = Math.Min(size / Math.Max(1, blockAlign), size / ((long)bytesPerSample * channels));
                int count = (int)(frames * channels);
                var mono = new float[count];
                for (int i = 0; i < count; i++)
                {
                    int offset = p + 8 + i * bytesPerSample;
                    mono[i] = ReadSample(data, offset, bytesPerSample, format);
                }
                return new DecodedWav(sampleRate, channels, mono);
            }
            // A chunk that runs past the end stops the scan, which ends in the missing-data error.
            if (size < 0 || size > data.Length - p - 8) break;
            // RIFF chunks are padded to an even length, so odd sizes skip one extra byte.
            p += 8 + size + (size & 1);
        }
        throw new InvalidDataException("WAV without a 'data' chunk.");
    }

    private static float ReadSample(byte[] data, int offset, int bytesPerSample, int format)
    {
        switch (format)
        {
            case 1: // PCM
                return bytesPerSample switch
                {
                    1 => (data[offset] - 128) / 128f,
                    2 => BitConverter.ToInt16(data, offset) / 32768f,
                    3 => ((data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16)) << 8 >> 8) / 8388608f,
                    4 => BitConverter.ToInt32(data, offset) / 2147483648f,
                    _ => 0f,
                };
            // Float data is only read at 4 bytes per sample. Any other format or width decodes as
            // silence.
            case 3 when bytesPerSample == 4: // IEEE float
                return BitConverter.ToSingle(data, offset);
            default:
                return 0f;
        }
    }
}
