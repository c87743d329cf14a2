/*
 * Supplies fixed option lists for selection controls: each Option pairs a boxed value with its
 * display text, and UiOptions exposes them as read-only lists created once at type initialisation.
 * The enum lists hold enum values, while the target, span and zone lists hold doubles.
 */
namespace OfflineAnalyzer.App.Models;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

// ── UI option lists ───────────────────────────────────────────────────────────

/// <summary>A value with its display label, used as a selectable list item.</summary>
public sealed record Option(object Value, string Label);

public static class UiOptions
{
    /// <summary>
    /// Colour strings in #RRGGBB hex form.
    /// </summary>
    public const string EbuColourHex  = "#4587ED";
    public const string AtscColourHex = "#45FF99";

    /// <summary>
    /// These labels repeat EnumLabels.Label for the same mode, so a label change must be made in
    /// both places.
    /// </summary>
    public static IReadOnlyList<Option> GatingModes { get; } =
    [
        new Option(GatingMode.G10,     "G10"),
        new Option(GatingMode.G8,      "G8"),
        new Option(GatingMode.Ungated, "Ungated"),
    ];

    public static IReadOnlyList<Option> LeqModes { get; } =
    [
        new Option(LeqMode.A, "A  (IEC 61672)"),
        new Option(LeqMode.C, "C  (IEC 61672)"),
        new Option(LeqMode.M, "M  (ITU-R BS.468)"),
    ];

    public static IReadOnlyList<Option> DrawModes { get; } =
    [
        new Option(HistoDrawMode.Off,  "Off"),
        new Option(HistoDrawMode.Line, "Line"),
        new Option(HistoDrawMode.Fill, "Fill"),
    ];

    /// <summary>
    /// No EnumLabels method covers HistogramMode, so these labels exist only here.
    /// </summary>
    public static IReadOnlyList<Option> HistogramModes { get; } =
    [
        new Option(HistogramMode.ShortTerm,        "Short-term"),
        new Option(HistogramMode.PseudoIntegrated, "integrated"),
    ];

    /// <summary>
    /// Values are boxed doubles in LUFS, so a consumer must unbox them with (double); unboxing
    /// -23.0 as int throws InvalidCastException.
    /// </summary>
    public static IReadOnlyList<Option> Targets { get; } =
    [
        new Option(-9.0,  "Streaming loud  −9 LUFS"),
        new Option(-14.0, "Streaming  −14 LUFS"),
        new Option(-16.0, "Podcast  −16 LUFS"),
        new Option(-18.0, "EBU R128 Music  −18 LUFS"),
        new Option(-23.0, "EBU R128  −23 LUFS"),
        new Option(-24.0, "ATSC A/85  −24 LUFS"),
        new Option(-27.0, "Netflix  −27 LUFS"),
    ];

    /// <summary>
    /// Span and zone values are also boxed doubles, in LU.
    /// </summary>
    public static IReadOnlyList<Option> Spans { get; } =
    [
        new Option(5.0,  "5 LU"),
        new Option(10.0, "10 LU"),
        new Option(20.0, "20 LU"),
    ];

    public static IReadOnlyList<Option> Zones { get; } =
    [
        new Option(1.0, "1 LU"),
        new Option(2.0, "2 LU"),
        new Option(3.0, "3 LU"),
    ];
}
