/*
 * Plays songs and sound effects from a package into an interleaved stereo float buffer that the
 * audio device pulls. PlaySong builds a ChipSongStream, which steps the PSG and SCC emulators at
 * an oversampled rate and applies VGM register writes when their sample time comes. The stream
 * then mixes the eight chip channels with constant-power pans, decimates to the output rate and
 * runs the optional filters and reverb. PlaySample decodes or renders each clip once to a cached
 * mono array, then adds a SampleVoice to a locked list. Render mixes the song first, then the
 * voices, and clamps the sum.
 */
using System.Buffers.Binary;
using Garmetix.MsxAudio.Chips;
using Garmetix.MsxAudio.Mixing;
using Garmetix.MsxAudio.Songs;
using Garmetix.MsxAudio.Vgm;

namespace Garmetix.MsxAudio.Playback;

/// <summary>
/// Real-time playback of a package. The mix callback writes into the
/// buffer supplied by the device and never waits on a decoder: decoders
/// are pull based. The voice list is locked only while it is read or
/// changed.
/// </summary>
public sealed class MsxAudioEngine : IDisposable
{
    private readonly MsxAudioLibrary _library;
    /// <summary>
    /// Keyed by clip id, case-insensitively, and holds mono samples at SampleRate; GetSample fills
    /// it lazily and only Dispose empties it.
    /// </summary>
    private readonly Dictionary<string, float[]> _sampleCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Active sound-effect voices, oldest first; every read or change locks this list because
    /// Render runs on the audio thread.
    /// </summary>
    private readonly List<SampleVoice> _voices = new();
    /// <summary>
    /// PlaySong and StopSong replace this whole, and Render reads it once per call; Render clears
    /// it only while it still points at the stream that just finished.
    /// </summary>
    private ChipSongStream? _song;

    /// <summary>Music gain, 0 to 1.</summary>
    public float MusicVolume { get; set; } = 1f;

    /// <summary>Sound effect gain, 0 to 1.</summary>
    public float SampleVolume { get; set; } = 1f;

    /// <summary>Final master gain.</summary>
    public float MasterVolume { get; set; } = 1f;

    /// <summary>Maximum number of overlapping sound effects.</summary>
    public int MaxSampleVoices { get; set; } = 8;

    /// <summary>Creates the engine bound to a package.</summary>
    public MsxAudioEngine(MsxAudioLibrary library, AudioProfile? profile = null, int sampleRate = 48000)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        Profile = profile ?? AudioProfile.Original;
        SampleRate = sampleRate;
    }

    /// <summary>Active mix profile.</summary>
    public AudioProfile Profile { get; set; }

    /// <summary>Output rate in Hz.</summary>
    public int SampleRate { get; }

    /// <summary>Identifier of the song in progress, or null when there is none.</summary>
    public string? CurrentSongId => _song?.Id;

    /// <summary>True while a song is emitting.</summary>
    public bool IsPlaying => _song != null && !_song.Finished;

    /// <summary>Starts playing a song. Playing one already in progress replaces it.</summary>
    public void PlaySong(string id, bool loop = true)
    {
        // Find also searches clips, so a sound effect id can be played as a song.
        var song = _library.Find(id)
            ?? throw new ArgumentException($"song '{id}' does not exist in the library", nameof(id));
        var vgm = _library.LoadVgm(song);
        // Manifest loop points count only when the entry is flagged to loop; otherwise both are
        // zero and no loop is imposed.
        double loopStart = song.Loop ? song.LoopStart : 0;
        double loopSeconds = song.Loop ? song.LoopSeconds : 0;
        // A loop already present in the VGM wins; the manifest loop is applied only to a file
        // without one.
        if (!vgm.HasLoop && loopSeconds > 0) vgm.SetLoop(loopStart, loopSeconds);

        // The stream loops only when both the caller and the entry ask for it; profile values are
        // read now, so a later assignment to Profile affects only the next song.
        _song = new ChipSongStream(vgm, Profile, SampleRate, loop && song.Loop);
    }

    /// <summary>Stops the current song.</summary>
    public void StopSong() => _song = null;

    /// <summary>Plays a sound effect above the music.</summary>
    public void PlaySample(string id, float volume = 1f, float pan = 0f)
    {
        var clip = _library.Find(id);
        // Unknown ids are ignored silently, unlike in PlaySong, which throws.
        if (clip == null) return;

        var data = GetSample(clip);
        // A clip whose WAV entry is missing or decodes to nothing plays nothing.
        if (data == null || data.Length == 0) return;

        // Restarting an effect stops its earlier voices first, so one id never stacks with itself.
        StopSample(id);
        // When the list is full the oldest voice, at index 0, is dropped; a MaxSampleVoices of
        // zero or less still allows one voice.
        lock (_voices)
        if (_voices.Count >= Math.Max(1, MaxSampleVoices))
            _voices.RemoveAt(0);

        var (left, right) = Pan(pan);
        // The loop start converts seconds to output frames, e.g. 0.25 s at 48000 Hz gives frame
        // 12000; -1 means play once.
        int loopStart = clip.Loop && clip.LoopSeconds > 0
            ? (int)Math.Round(clip.LoopStart * SampleRate) : -1;
        // A loop start at or past the end would never be reached, so the voice plays once instead.
        if (loopStart >= data.Length) loopStart = -1;

        lock (_voices) _voices.Add(new SampleVoice(id, data, volume, left, right, loopStart));
    }

    /// <summary>Stops every voice of a sound effect.</summary>
    public void StopSample(string id)
    {
        // Walking backwards keeps the indices of voices not yet visited valid while items are
        // removed.
        lock (_voices)
        for (int i = _voices.Count - 1; i >= 0; i--)
            if (string.Equals(_voices[i].Id, id, StringComparison.OrdinalIgnoreCase))
                _voices.RemoveAt(i);
    }

    /// <summary>Stops every sound effect.</summary>
    public void StopAllSamples()
    {
        lock (_voices) _voices.Clear();
    }

    /// <summary>
    /// Renders <paramref name="frames"/> frames into an interleaved stereo
    /// buffer (L, R). The method is called from the audio thread.
    /// </summary>
    public void Render(float[] destination, int frames)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Each frame takes two floats, left then right.
        if (destination.Length < frames * 2)
            throw new ArgumentException("buffer smaller than frames × 2", nameof(destination));

        // Zeroed first because both the song and the voices add into the buffer.
        Array.Clear(destination, 0, frames * 2);
        if (frames == 0) return;

        float master = MasterVolume;

        // Copied to a local so a concurrent PlaySong or StopSong cannot swap the stream partway
        // through this call.
        var song = _song;
        if (song != null && !song.Finished)
        {
            // Music gain is MusicVolume times MasterVolume; the stream adds into the zeroed
            // buffer.
            song.Render(destination, frames, MusicVolume * master);
            // Only this stream is cleared: a song started meanwhile keeps playing.
            if (song.Finished) Interlocked.CompareExchange(ref _song, null, song);
        }

        // Effects are mixed after the music, and RenderSamples also clamps the combined buffer.
        RenderSamples(destination, frames, master);
    }

    /// <summary>Preloads every clip in the cache so the first effect is not delayed.</summary>
    public void PreloadSamples()
    {
        // Rendering VGM clips through the chips can be costly, so calling this first keeps that
        // work off the audio thread.
        foreach (var clip in _library.Clips)
            GetSample(clip);
    }

    /// <summary>Releases voices and cached data.</summary>
    public void Dispose()
    {
        _song = null;
        StopAllSamples();
        _sampleCache.Clear();
    }

    private void RenderSamples(float[] destination, int frames, float master)
    {
        // Each voice's left and right gains fold its own volume and pan into the effect and master
        // volumes.
        float gain = SampleVolume * master;

        lock (_voices)
        for (int v = _voices.Count - 1; v >= 0; v--)
        {
            // Iterating backwards lets finished voices be removed in place.
            var voice = _voices[v];
            float[] data = voice.Data;
            // Position is kept in a local and written back once after the frame loop.
            int position = voice.Position;
            float lGain = voice.Volume * gain * voice.PanLeft;
            float rGain = voice.Volume * gain * voice.PanRight;

            for (int i = 0; i < frames; i++)
            {
                // At the end of Data, a voice either wraps to LoopStart or stops adding for the
                // rest of this buffer.
                if (position >= data.Length)
                {
                    if (voice.LoopStart < 0) break;
                    position = voice.LoopStart;
                }

                float s = data[position++];
                destination[i * 2]     += s * lGain;
                destination[i * 2 + 1] += s * rGain;
            }

            voice.Position = position;
            // A one-shot voice that has run out is removed; a looping voice is never removed here.
            if (position >= data.Length && voice.LoopStart < 0)
                _voices.RemoveAt(v);
        }

        // Clamps the whole mix, music included, to [-1, 1] once every source has been added.
        for (int i = 0; i < frames * 2; i++)
        {
            float x = destination[i];
            if (x > 1f) destination[i] = 1f;
            else if (x < -1f) destination[i] = -1f;
        }
    }

    private float[]? GetSample(MsxAudioSong clip)
    {
        // A second call for the same clip id returns the cached array with no decoding.
        if (_sampleCache.TryGetValue(clip.Id, out var cached)) return cached;

        float[] samples;
        // Entries ending in .wav are decoded as PCM; every other entry is treated as VGM and
        // rendered through the chips.
        if (clip.Entry.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
        {
            var raw = _library.ReadEntry(clip.Entry);
            // A missing entry returns null without caching, so later calls try again.
            if (raw == null) return null;
            var wav = WavDecoder.Decode(raw);
            samples = wav.ToMono();
            // A clip recorded at another rate is resampled to the output's, linearly, so it keeps
            // its speed and pitch and its loop start falls where it should.
            if (wav.SampleRate != SampleRate && wav.SampleRate > 0)
            {
                var source = samples;
                // Length scales by the rate ratio, with the product computed in long to avoid int
                // overflow; e.g. 1000 frames at 44100 Hz become 1000 × 48000 / 44100 = 1088 frames
                // at 48000 Hz.
                samples = new float[(int)((long)source.Length * SampleRate / wav.SampleRate)];
                for (int i = 0; i < samples.Length; i++)
                {
                    // Each output frame maps to a fractional source position; in the example,
                    // frame 1087 lands at 998.68, giving source[998] plus 0.68 of the step to
                    // source[999]. The last source frame has no neighbour, so it is repeated.
                    double at = (double)i * wav.SampleRate / SampleRate;
                    int index = (int)at;
                    float next = index + 1 < source.Length ? source[index + 1] : source[index];
                    samples[i] = source[index] + (next - source[index]) * (float)(at - index);
                }
            }
        }
        else
        {
            var vgm = _library.LoadVgm(clip);
            // A looping clip renders up to the end of one loop pass; a one-shot clip stops where
            // FindAudibleEnd reports, with tailSeconds of 0.3.
            double end = clip.Loop && clip.LoopSeconds > 0
                ? clip.LoopStart + clip.LoopSeconds
                : MsxSoundRenderer.FindAudibleEnd(vgm, tailSeconds: 0.3);

            // Clips use at most a 2× oversample.
            var clipProfile = Profile.WithOversample(Math.Min(Profile.Oversample, 2));
            // Renders from time 0 to end at the output rate.
            var rendered = MsxSoundRenderer.Render(vgm, clipProfile, SampleRate, 0, end);

            // The stereo render is folded to mono: left plus right divided by 65536 is their
            // average divided by 32768.
            samples = new float[rendered.Frames];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (rendered.Samples[i * 2] + rendered.Samples[i * 2 + 1]) / 65536f;
        }

        // Stored even when empty, so PlaySample skips such a clip without rendering it again.
        _sampleCache[clip.Id] = samples;
        return samples;
    }

    private static (float Left, float Right) Pan(float pan)
    {
        // Constant-power pan: the angle runs from 0 to π/2, so -1 gives (1, 0), 0 gives about
        // (0.707, 0.707) and 1 gives (0, 1), and L² + R² is always 1.
        float value = Math.Clamp(pan, -1f, 1f);
        double angle = (value + 1.0) * Math.PI / 4.0;
        return ((float)Math.Cos(angle), (float)Math.Sin(angle));
    }

    /// <summary>
    /// One playing instance of a clip; Data is the cached array, and only Position changes as it
    /// plays.
    /// </summary>
    private sealed class SampleVoice
    {
        public SampleVoice(string id, float[] data, float volume,
                           float panLeft, float panRight, int loopStart)
        {
            Id = id;
            Data = data;
            Volume = volume;
            PanLeft = panLeft;
            PanRight = panRight;
            LoopStart = loopStart;
        }

        public string Id { get; }

        public float[] Data { get; }

        /// <summary>
        /// Index of the next frame in Data, advanced by RenderSamples.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Frame to resume from when Data runs out, or -1 for a one-shot voice.
        /// </summary>
        public int LoopStart { get; }

        public float Volume { get; }

        public float PanLeft { get; }

        public float PanRight { get; }
    }

    /// <summary>
    /// Streams one song through emulated PSG and SCC chips and keeps chip, filter and position
    /// state between Render calls; all its buffers are allocated once, sized for chunks of
    /// ChunkFrames output frames.
    /// </summary>
    private sealed class ChipSongStream
    {
        /// <summary>
        /// Largest chunk handled per pass; larger requests are split into several chunks.
        /// </summary>
        private const int ChunkFrames = 2048;

        private readonly VgmFile _vgm;
        private readonly Ay8910 _psg;
        private readonly KonamiScc _scc;
        private readonly int _oversample;
        private readonly double _samplesPerTick;
        private readonly float _psgGain;
        private readonly float _sccGain;
        private readonly float _masterGain;
        private readonly (float L, float R)[] _psgPan;
        private readonly (float L, float R)[] _sccPan;
        private readonly FirDecimator _decimator;
        private readonly Biquad? _highPassL, _highPassR;
        private readonly Biquad? _lowPassL, _lowPassR;
        private readonly StereoReverb? _reverb;
        private readonly float _reverbMix;
        private readonly bool _loop;
        private readonly double _loopStart;
        private readonly double _loopLength;
        private readonly int _startIndex;
        private readonly int _endIndex;
        private readonly double _endOfSong;
        /// <summary>
        /// Per-channel chip output for one chunk at the oversampled rate: three PSG channels and
        /// five SCC channels.
        /// </summary>
        private readonly float[][] _psgBuffer;
        private readonly float[][] _sccBuffer;
        private readonly float[] _mixL;
        private readonly float[] _mixR;
        private readonly float[] _outL;
        private readonly float[] _outR;
        /// <summary>
        /// Playback time in VGM sample units, fractional, compared directly with each event's
        /// Sample.
        /// </summary>
        private double _position;
        /// <summary>
        /// Index of the next event to apply.
        /// </summary>
        private int _index;

        public ChipSongStream(VgmFile vgm, AudioProfile profile, int sampleRate, bool loop)
        {
            _vgm = vgm;
            Id = vgm.Name;
            _oversample = Math.Clamp(profile.Oversample, 1, 16);

            // Chips render at the output rate scaled by the oversample.
            double chipRate = sampleRate * _oversample;
            _psg = new Ay8910(vgm.AyClock, chipRate);
            _scc = new KonamiScc(MsxSoundRenderer.SccClock, chipRate);
            // VGM time runs at 44100 samples per second, so each chip sample advances it by 44100
            // / chipRate; e.g. 48000 Hz with a 4× oversample gives 192000 Hz and about 0.2297 per
            // tick.
            _samplesPerTick = 44100.0 / chipRate;

            _psgGain = profile.PsgGain;
            _sccGain = profile.SccGain;
            _masterGain = profile.MasterGain;
            _psgPan = BuildPan(profile.PsgPan, 3);
            _sccPan = BuildPan(profile.SccPan, 5);

            _decimator = new FirDecimator(_oversample, 12);
            if (profile.HighPassHz > 0)
            {
                // Left and right get separate filter instances because each filter keeps its own
                // state.
                _highPassL = Biquad.CreateHighPass(sampleRate, profile.HighPassHz, 0.707);
                _highPassR = Biquad.CreateHighPass(sampleRate, profile.HighPassHz, 0.707);
            }
            if (profile.LowPassHz > 0)
            {
                _lowPassL = Biquad.CreateLowPass(sampleRate, profile.LowPassHz, 0.707);
                _lowPassR = Biquad.CreateLowPass(sampleRate, profile.LowPassHz, 0.707);
            }
            if (profile.ReverbMix > 0)
            {
                _reverb = new StereoReverb(sampleRate);
                _reverbMix = Math.Min(1f, profile.ReverbMix);
            }

            // Looping also needs a positive loop length in the VGM, even when the caller asked for
            // a loop.
            _loop = loop && vgm.LoopDuration > 0;
            _loopStart = vgm.LoopSample;
            _loopLength = vgm.LoopDuration;

            var events = vgm.Events;
            // On each wrap, _index resets to the first event at or after the loop start.
            _startIndex = _loop ? FindIndex(events, (long)_loopStart) : 0;
            // While looping, events at or after the loop end are never applied.
            _endIndex = _loop && _loopLength > 0
                ? FindIndex(events, (long)(_loopStart + _loopLength))
                : events.Count;

            _position = 0;
            // For a non-looping song, this is the audible end plus a 1.5 s tail, converted from
            // seconds to VGM samples.
            _endOfSong = MsxSoundRenderer.FindAudibleEnd(vgm, tailSeconds: 1.5) * 44100.0;
            _index = 0;

            int intermediate = ChunkFrames * _oversample;
            _psgBuffer = new[]
            {
                new float[intermediate], new float[intermediate], new float[intermediate],
            };
            _sccBuffer = new[]
            {
                new float[intermediate], new float[intermediate], new float[intermediate],
                new float[intermediate], new float[intermediate],
            };
            _mixL = new float[intermediate];
            _mixR = new float[intermediate];
            _outL = new float[ChunkFrames];
            _outR = new float[ChunkFrames];
        }

        public string Id { get; }

        public bool Finished { get; private set; }

        public void Render(float[] destination, int frames, float gain)
        {
            int written = 0;
            var events = _vgm.Events;

            while (written < frames && !Finished)
            {
                // Each pass is bounded by the buffer size and by the frames still owed.
                int produce = Math.Min(ChunkFrames, frames - written);
                int intermediate = produce * _oversample;

                int computed = 0;
                for (int f = 0; f < intermediate; f++)
                {
                    // Every event that is due is written to its chip before the next chip sample,
                    // so register changes land with finer precision than one output frame.
                    while (_index < _endIndex && events[_index].Sample <= _position)
                    {
                        Apply(events[_index]);
                        _index++;
                    }

                    // Each chip writes one sample at index f of its channel buffers.
                    _psg.Render(_psgBuffer[0], _psgBuffer[1], _psgBuffer[2], f, 1);
                    _scc.Render(_sccBuffer, f, 1);

                    _position += _samplesPerTick;
                    computed++;

                    if (_loop)
                    {
                        // The wrap subtracts the loop length rather than jumping to the loop
                        // start, so the fractional overshoot carries over; e.g. with a loop from
                        // 1000 to 5000, a position of 5000.2 becomes 1000.2.
                        if (_position >= _loopStart + _loopLength)
                        {
                            _position -= _loopLength;
                            _index = _startIndex;
                        }
                    }
                    else if (_position > _endOfSong && _index >= events.Count)
                    {
                        // Finished is set once time has passed the audible end and every event has
                        // been applied; the partial chunk is still mixed below.
                        Finished = true;
                        break;
                    }
                }

                if (computed == 0) break;

                // Panning and gains run at the intermediate rate, before decimation.
                for (int i = 0; i < computed; i++)
                {
                    // Each channel's sample is scaled by its chip gain and split by its pan pair,
                    // and the stereo sum then takes the profile's master gain.
                    float left = 0, right = 0;
                    for (int c = 0; c < 3; c++)
                    {
                        float s = _psgBuffer[c][i] * _psgGain;
                        left += s * _psgPan[c].L;
                        right += s * _psgPan[c].R;
                    }
                    for (int c = 0; c < 5; c++)
                    {
                        float s = _sccBuffer[c][i] * _sccGain;
                        left += s * _sccPan[c].L;
                        right += s * _sccPan[c].R;
                    }
                    _mixL[i] = left * _masterGain;
                    _mixR[i] = right * _masterGain;
                }

                // Only whole groups of oversampled frames become output frames; a remainder left
                // when the song finishes partway through a group is dropped.
                int decimated = computed / _oversample;
                if (decimated > 0)
                {
                    // Each group of _oversample intermediate frames becomes one output frame.
                    _decimator.Process(_mixL, _mixR, decimated * _oversample,
                                       _outL, _outR, decimated);

                    // The high-pass filter runs first, then the low-pass filter, then the reverb,
                    // each at the output rate and only when the profile enabled it.
                    if (_highPassL != null)
                        for (int i = 0; i < decimated; i++)
                        {
                            _outL[i] = (float)_highPassL.Process(_outL[i]);
                            _outR[i] = (float)_highPassR!.Process(_outR[i]);
                        }
                    if (_lowPassL != null)
                        for (int i = 0; i < decimated; i++)
                        {
                            _outL[i] = (float)_lowPassL.Process(_outL[i]);
                            _outR[i] = (float)_lowPassR!.Process(_outR[i]);
                        }
                    if (_reverb != null)
                        _reverb.Process(_outL, _outR, decimated, _reverbMix);

                    for (int i = 0; i < decimated; i++)
                    {
                        // Adds at the running offset rather than storing, so it mixes into the
                        // buffer Render has zeroed.
                        destination[(written + i) * 2]     += _outL[i] * gain;
                        destination[(written + i) * 2 + 1] += _outR[i] * gain;
                    }
                    written += decimated;
                }

                // A short oversampled run means the song finished, so the rest of the destination
                // stays silent.
                if (computed < intermediate) break;
            }
        }

        private void Apply(VgmEvent e)
        {
            // PSG events pass two parameters; every other kind goes to the SCC with three.
            if (e.Kind == VgmEventKind.Psg)
                _psg.Write(e.P0, e.P1);
            else
                _scc.Write(e.P0, e.P1, e.P2);
        }

        private static int FindIndex(IReadOnlyList<VgmEvent> events, long sample)
        {
            // Linear scan for the first event at or after the given sample; it returns Count when
            // there is none.
            for (int i = 0; i < events.Count; i++)
                if (events[i].Sample >= sample) return i;
            return events.Count;
        }

        private static (float L, float R)[] BuildPan(float[] pan, int channels)
        {
            var result = new (float L, float R)[channels];
            for (int c = 0; c < channels; c++)
            {
                // Channels without a pan entry stay centred; values are clamped and mapped the
                // same way as the engine's Pan.
                float p = c < pan.Length ? Math.Clamp(pan[c], -1f, 1f) : 0f;
                double angle = (p + 1.0) * Math.PI / 4.0;
                result[c] = ((float)Math.Cos(angle), (float)Math.Sin(angle));
            }
            return result;
        }
    }
}

/// <summary>Decoded WAV file: floating point PCM in [-1, 1].</summary>
public sealed class DecodedWav
{
    internal DecodedWav(int sampleRate, int channels, float[] samples)
    {
        SampleRate = sampleRate;
        Channels = channels;
        Samples = samples;
    }

    /// <summary>Decoded rate in Hz.</summary>
    public int SampleRate { get; }

    /// <summary>Channel count (1 or 2).</summary>
    public int Channels { get; }

    /// <summary>Interleaved samples.</summary>
    public float[] Samples { get; }

    /// <summary>Converts the signal to mono by averaging channels.</summary>
    public float[] ToMono()
    {
        // A mono file returns its own Samples array rather than a copy, so the caller shares it.
        if (Channels == 1) return Samples;
        // A trailing partial frame is dropped; a stereo frame of (0.5, -0.3) becomes 0.1.
        int frames = Samples.Length / Channels;
        var mono = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            float sum = 0f;
            for (int c = 0; c < Channels; c++) sum += Samples[i * Channels + c];
            mono[i] = sum / Channels;
        }
        return mono;
    }
}
