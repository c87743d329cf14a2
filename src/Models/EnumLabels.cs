namespace OfflineAnalyzer.App.Models;


/// <summary>
/// Unknown enum values fall back to the enum name instead of throwing.
/// </summary>
public static class EnumLabels
{
    /// <summary>UI label of a gating mode.</summary>
    public static string Label(this GatingMode m) => m switch
    {
        GatingMode.G10     => "G10",
        GatingMode.G8      => "G8",
        GatingMode.Ungated => "Ungated",
        _                  => m.ToString(),
    };

    /// <summary>UI label of an L_eq weighting.</summary>
    public static string Label(this LeqMode m) => m switch
    {
        LeqMode.A => "A  (IEC 61672)",
        LeqMode.C => "C  (IEC 61672)",
        LeqMode.M => "M  (ITU-R BS.468)",
        _ => m.ToString(),
    };

    /// <summary>Compact L_eq label without a standard reference, e.g. for overview tables.</summary>
    public static string ShortLabel(this LeqMode m) => m switch
    {
        LeqMode.A => "A",
        LeqMode.C => "C",
        LeqMode.M => "M",
        _ => m.ToString(),
    };

    /// <summary>UI label of a histogram draw mode.</summary>
    public static string Label(this HistoDrawMode m) => m switch
    {
        HistoDrawMode.Off  => "Off",
        HistoDrawMode.Line => "Line",
        HistoDrawMode.Fill => "Fill",
        _ => m.ToString(),
    };
}
