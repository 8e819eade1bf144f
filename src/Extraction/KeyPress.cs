using System.Globalization;

namespace Garmetix.MsxAudio.Extraction;

/// <summary>
/// One synthetic key press: which row of the key matrix, which bit of that row, and when.
/// </summary>
/// <param name="Seconds">When the press starts, measured from the start of the recording.</param>
/// <param name="Row">The matrix row, or <see cref="JoystickRow"/> for a named button.</param>
/// <param name="Mask">The bit within the row — or, for <see cref="JoystickRow"/>, the button.</param>
public readonly record struct KeyPress(double Seconds, int Row, int Mask)
{
    /// <summary>
    /// The row named buttons are stored under; <see cref="Mask"/> then carries the button index.
    /// </summary>
    public const int JoystickRow = 15;

    /// <summary>
    /// Lookups ignore case, and several names share one button: START, FIRE, TRIGGER-A and A are
    /// all index 4.
    /// </summary>
    private static readonly Dictionary<string, (int Row, int Mask)> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["START"] = (15, 4), ["FIRE"] = (15, 4), ["TRIGGER-A"] = (15, 4), ["A"] = (15, 4),
        ["TRIGGER-B"] = (15, 5), ["B"] = (15, 5),
        ["UP"] = (15, 0), ["DOWN"] = (15, 1), ["LEFT"] = (15, 2), ["RIGHT"] = (15, 3),
    };

    /// <summary>
    /// Parses <c>ROW:MASK</c>, a button name, or either of them with an <c>@seconds</c> time
    /// (<c>START@37</c>, <c>15:4@37</c>).
    /// </summary>
    public static bool TryParse(string text, out KeyPress press)
    {
        press = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Only the first '@' splits, so everything after it must be the time.
        string[] spec = text.Trim().Split('@', 2);
        double seconds = 1.0; // press time when none is given
        // The time is parsed with the invariant culture, so "37.5" works everywhere. A bad time
        // rejects the whole entry rather than falling back to 1 s.
        if (spec.Length > 1 && !double.TryParse(spec[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
        {
            return false;
        }
        string key = spec[0].Trim();
        // Names are tried before ROW:MASK, so "15:4" and "START" end up as the same press.
        if (Names.TryGetValue(key, out var named))
        {
            // Negative times are clamped to zero.
            press = new KeyPress(Math.Max(0, seconds), named.Row, named.Mask);
            return true;
        }
        string[] rc = key.Split(':');
        if (rc.Length != 2 || !int.TryParse(rc[0], out int row) || !int.TryParse(rc[1], out int mask))
        {
            return false;
        }
        press = new KeyPress(Math.Max(0, seconds), row, mask);
        return true;
    }

    /// <summary>Parses a comma-separated list, skipping blanks and anything that does not parse.</summary>
    public static List<KeyPress> ParseScript(string? script)
    {
        List<KeyPress> presses = new();
        if (string.IsNullOrWhiteSpace(script))
        {
            return presses;
        }
        // For example, "START@37, ,UP@40,junk" yields two presses; blanks and unparsable parts are
        // dropped silently.
        foreach (string part in script.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (TryParse(part, out KeyPress press))
            {
                presses.Add(press);
            }
        }
        return presses;
    }

    public override string ToString()
    {
        // Button 4 always prints as START, even when it was parsed from FIRE, A or TRIGGER-A.
        string what = Row == JoystickRow
            ? Mask switch { 0 => "UP", 1 => "DOWN", 2 => "LEFT", 3 => "RIGHT", 4 => "START", 5 => "TRIGGER-B", _ => $"row {Row} bit {Mask}" }
            : $"row {Row} bit {Mask}";
        return $"{what} at {Seconds:0.##}s";
    }
}
