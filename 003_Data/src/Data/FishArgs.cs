using System;
using System.Globalization;

namespace DorlaLix.Data;

/// <summary>
/// Parsing for the trailing arguments of an explicit `dorlalix fish` spawn:
/// `wf:catfish opulent 2` — the optional trailing pair is a quality and
/// a number. The first argument always stays part of the name.
/// </summary>
public static class FishArgs
{
    /// <summary>
    /// Returns the name portion of `args`; peels a trailing quality word and/or
    /// trailing number into the out parameters. Null out-values mean "unset".
    /// </summary>
    public static string Split(string[] args, out Quality? quality, out double? number)
    {
        quality = null;
        number = null;
        if (args == null || args.Length == 0)
        {
            return "";
        }
        int end = args.Length;
        // `end > 1` keeps the first argument as the name even when it is numeric, so ["2"] gives
        // name "2" and no number.
        if (end > 1 && IsNumber(args[end - 1], out var n))
        {
            number = n;
            end--;
        }
        // Enum.TryParse also accepts numeric strings such as "3", so numbers are ruled out first.
        // Example: ["wf:catfish","opulent","2"] gives "wf:catfish", Opulent, 2.
        if (end > 1
            && !IsNumber(args[end - 1], out _)
            && Enum.TryParse(args[end - 1], ignoreCase: true, out Quality q)
            && Enum.IsDefined(typeof(Quality), q))
        {
            quality = q;
            end--;
        }
        return string.Join(" ", args, 0, end);
    }

    /// <summary>
    /// Invariant culture, so "2.5" parses the same on every locale.
    /// </summary>
    private static bool IsNumber(string s, out double v)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
