namespace OfflineAnalyzer.App.Models;

/// <summary>
/// Number format for level values: "-23.0 LUFS", one decimal, InvariantCulture.
/// Non-finite values, values ≤ -200 and missing values give "—".
/// </summary>
public static class Format
{
    /// <summary>
    /// Values at or below -200 count as silence, for example -inf or -300 both give "—", while
    /// -23.04 gives "-23.0 LUFS".
    /// </summary>
    public static string LufsString(this double v, string suffix = " LUFS")
        => double.IsFinite(v) && v > -200 ? v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + suffix : "—";

    /// <summary>
    /// Null gives "—"; a value delegates to the double overload so the same cutoff applies.
    /// </summary>
    public static string LufsString(this double? v, string suffix = " LUFS")
        => v is { } x ? LufsString(x, suffix) : "—";

    /// <summary>LU variant with suffix " LU" — for LRA values.</summary>
    public static string LuString(this double v) => LufsString(v, " LU");
    /// <summary>dB variant (generic level/loudness values without LUFS reference).</summary>
    public static string DbString(this double v) => LufsString(v, " dB");
    /// <summary>dBFS variant — for true-peak values.</summary>
    public static string DbTpString(this double v) => LufsString(v, " dBFS");

    /// <summary>
    /// Nullable variants share the "—" rule for null values.
    /// </summary>
    public static string LuString(this double? v) => LufsString(v, " LU");
    public static string DbString(this double? v) => LufsString(v, " dB");
    public static string DbTpString(this double? v) => LufsString(v, " dBFS");
}
