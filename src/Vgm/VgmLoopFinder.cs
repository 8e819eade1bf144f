/*
 * Searches a VGM event list for a stretch that repeats, returning the loop start and period in
 * seconds, or null. Each event is packed into an int key. Every 40th event in the first third is
 * tried as an anchor against later events with the same key, 4 to 90 s away. A pairing is accepted
 * once the following events repeat at the same spacing, and the first accepted candidate is
 * returned.
 */
namespace Garmetix.MsxAudio.Vgm;

/// <summary>Finds musical loop intervals from a repeated VGM event stream.</summary>
public static class VgmLoopFinder
{
    public static (double start, double duration)? Find(VgmFile vgm, double minSpanSeconds = 25,
                                                         Action<string>? log = null)
    {
        IReadOnlyList<VgmEvent> events = vgm.Events;
        int count = events.Count;
        // Fewer than 200 events returns null.
        if (count < 200) return null;
        int[] key = new int[count];
        long[] sample = new long[count];
        for (int i = 0; i < count; i++)
        {
            VgmEvent ev = events[i];
            key[i] = (int)ev.Kind | ev.P0 << 8 | ev.P1 << 16 | ev.P2 << 24;
            sample[i] = ev.Sample;
        }
        long minSpan = (long)(minSpanSeconds * 44100.0);
        long minPeriod = 4 * 44100;
        long maxPeriod = 90 * 44100;
        // Only anchors in the first third are tried, e.g. 3000 events try anchors 0, 40, …, 960.
        int limit = count / 3;
        for (int i = 0; i < limit; i += 40)
        {
            long anchorMin = sample[i] + minPeriod;
            long anchorMax = sample[i] + maxPeriod;
            // A binary search finds the smallest offset `j` of at least 50 whose sample is 4 s or
            // more after the anchor; if none exists, `first` stays at the last event. A period
            // must therefore span at least 50 events.
            int lo = 50, hi = count - i - 1, first = hi;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (sample[i + mid] >= anchorMin)
                {
                    first = mid;
                    hi = mid - 1;
                }
                else
                {
                    lo = mid + 1;
                }
            }
            for (int j = first; i + j < count; j++)
            {
                if (sample[i + j] > anchorMax) break;
                if (key[i] != key[i + j]) continue;
                long period = sample[i + j] - sample[i];
                int run = 0;
                // `run` counts consecutive pairs with equal keys whose spacing stays within 735
                // samples of the period.
                while (i + run + j < count && key[i + run] == key[i + run + j] &&
                       Math.Abs(sample[i + run + j] - sample[i + run] - period) <= 735)
                {
                    run++;
                }
                if (run < 2) continue;
                long last = sample[i + run - 1] - sample[i];
                long match = sample[i + j] - sample[i];
                if (match <= 0) continue;
                // A run covering a whole period of events (`run` >= `j`) needs a span of at least
                // `minSpan` (25 s gives 1102500 samples). A shorter run must reach the list's end,
                // span at least 90% of the period, and have a period over 4 s.
                bool fullPeriod = run >= j;
                bool toEnd = i + run + j >= count;
                if (fullPeriod ? last < minSpan :
                    !toEnd || last < match * 0.9 || match <= minPeriod)
                {
                    continue;
                }
                log?.Invoke($"candidate start={sample[i] / 44100.0:F3}s period={match / 44100.0:F3}s run={run} span={last / 44100.0:F2}s idx={i},{j}");
                return (sample[i] / 44100.0, match / 44100.0);
            }
        }
        return null;
    }
}
