namespace Garmetix.MsxAudio.Mixing;

/// <summary>
/// A small stereo room: four damped feedback combs and two all-pass diffusers a side, the right
/// side's delays a little longer so the two decorrelate. The delay lines keep their state from
/// one call to the next, so a stream can be reverberated block by block.
/// </summary>
public sealed class StereoReverb
{
    private static readonly int[] CombDelays = [1116, 1188, 1277, 1356];
    private static readonly int[] AllPassDelays = [556, 441];
    private const int StereoSpread = 23;
    private const float Feedback = 0.84f;
    private const float Damping = 0.2f;
    private const float AllPassFeedback = 0.5f;

    /// <summary>
    /// Four combs each ring up to 1 / (1 - 0.84) = 6.25 times their input, so this brings the wet
    /// sum back near the dry level.
    /// </summary>
    private const float InputGain = 0.04f;

    private readonly Side _left;
    private readonly Side _right;

    public StereoReverb(int sampleRate)
    {
        // The delays are tuned for 44.1 kHz and scaled to the rate in use.
        double scale = sampleRate / 44100.0;
        _left = new Side(scale, 0);
        _right = new Side(scale, StereoSpread);
    }

    /// <summary>
    /// Reverberates the first <paramref name="count"/> samples in place: a mix of 0 leaves them
    /// dry, 1 gives the reverb alone.
    /// </summary>
    public void Process(float[] left, float[] right, int count, float mix)
    {
        float wet = Math.Clamp(mix, 0f, 1f);
        for (int i = 0; i < count; i++)
        {
            // Both sides hear the same mono input, so a source panned hard still fills the room.
            float input = (left[i] + right[i]) * 0.5f * InputGain;
            left[i] = left[i] * (1f - wet) + _left.Process(input) * wet;
            right[i] = right[i] * (1f - wet) + _right.Process(input) * wet;
        }
    }

    private sealed class Side
    {
        private readonly float[][] _combs;
        private readonly int[] _combIndex;
        private readonly float[] _combLow;
        private readonly float[][] _allPasses;
        private readonly int[] _allPassIndex;

        public Side(double scale, int spread)
        {
            _combs = CombDelays.Select(delay => new float[Math.Max(1, (int)((delay + spread) * scale))]).ToArray();
            _combIndex = new int[_combs.Length];
            _combLow = new float[_combs.Length];
            _allPasses = AllPassDelays.Select(delay => new float[Math.Max(1, (int)((delay + spread) * scale))]).ToArray();
            _allPassIndex = new int[_allPasses.Length];
        }

        public float Process(float input)
        {
            float sum = 0f;
            for (int c = 0; c < _combs.Length; c++)
            {
                float[] line = _combs[c];
                float delayed = line[_combIndex[c]];
                // A one-pole low-pass in the loop makes the highs die away first, as in a room.
                _combLow[c] = delayed * (1f - Damping) + _combLow[c] * Damping;
                line[_combIndex[c]] = input + _combLow[c] * Feedback;
                _combIndex[c] = (_combIndex[c] + 1) % line.Length;
                sum += delayed;
            }

            for (int a = 0; a < _allPasses.Length; a++)
            {
                float[] line = _allPasses[a];
                float delayed = line[_allPassIndex[a]];
                line[_allPassIndex[a]] = sum + delayed * AllPassFeedback;
                _allPassIndex[a] = (_allPassIndex[a] + 1) % line.Length;
                sum = delayed - sum;
            }

            return sum;
        }
    }
}
