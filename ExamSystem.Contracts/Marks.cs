using System.Globalization;
using System.Text;

namespace ExamSystem.Contracts;

/// <summary>
/// Canonical rules for a mark's total: rounding, parsing, input checks and display form.
/// </summary>
public static class Marks
{
    /// <summary>A total carries two decimal places (88.50).</summary>
    public const int TotalDecimals = 2;

    /// <summary>Round a total to the canonical two decimal places.</summary>
    public static decimal RoundTotal(decimal value) => Math.Round(value, TotalDecimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Read a total. A lone "." (mid-typing) and a thousands-grouped "1,234" parse as NOTHING.
    /// </summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0;
        // The trim is needed because the number style below does not accept leading or trailing
        // whitespace.
        var trimmed = text?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return false;

        // Only a decimal point is allowed: no sign, grouping or surrounding spaces, so "-5",
        // "1,234" and a lone "." all fail.
        return decimal.TryParse(trimmed, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// True when everything typed so far could still grow into a number. Gates keystrokes: "", "9",
    /// ".", "9." are awaited, "9.5x" and "1,000" are refused outright.
    /// </summary>
    public static bool IsPartialInput(string? text)
    {
        if (string.IsNullOrEmpty(text)) return true;

        var separators = 0;
        foreach (var c in text)
        {
            if (c == '.')
            {
                // A second separator can never grow into a number.
                if (++separators > 1) return false;
            }
            else if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Canonical display/submit form. Text that does not parse comes back trimmed as typed;
    /// "009" becomes "9"; an empty total stays empty, never "0".
    /// </summary>
    public static string Canonical(string? text)
    {
        var trimmed = text?.Trim() ?? "";
        if (!TryParse(trimmed, out var value)) return trimmed;
        // Decimals keep their scale, so "9.00" would print as "9.00"; truncating gives "9".
        if (value == decimal.Truncate(value)) return decimal.Truncate(value).ToString(CultureInfo.InvariantCulture);
        // Trailing zeros are dropped, so "88.50" becomes "88.5". Digits past the fourth place are
        // rounded.
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keep only mark characters while typing - digits and the first "." (pasted odds and ends, a
    /// second separator and all are dropped).
    /// </summary>
    public static string KeepMarkCharacters(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";

        var builder = new StringBuilder(text.Length);
        var separated = false;
        foreach (var c in text)
        {
            if (char.IsAsciiDigit(c)) builder.Append(c);
            else if (c == '.' && !separated) { builder.Append(c); separated = true; }
        }

        return builder.ToString();
    }
}
