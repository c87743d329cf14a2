/*
 * Converts AppPreferences to and from a payload whose JSON property names are fixed by attributes.
 * From copies the model into fresh DTOs, storing gating and Leq modes as integers and draw and
 * histogram modes as fixed strings. ApplyTo writes a payload back onto an existing AppPreferences,
 * swapping null sections for default DTOs and unknown codes or strings for per-field fallbacks.
 * The private mapper pairs keep the written strings and the accepted strings in step.
 */
using System;
using System.Text.Json.Serialization;
using OfflineAnalyzer.App.Models;

namespace OfflineAnalyzer.App.Services;

internal sealed class PrefsPayload
{
    /// <summary>
    /// These initializers supply the defaults for keys absent from the JSON; a key present with
    /// null replaces them, and ApplyTo then applies that section's defaults.
    /// </summary>
    [JsonPropertyName("engineConfig")]  public EngineDto? Engine { get; set; } = new();
    [JsonPropertyName("histoConfig")]   public HistoDto? Histo { get; set; } = new();
    [JsonPropertyName("generatedBy")]   public string? GeneratedBy { get; set; } = "Offline Analyzer";
    [JsonPropertyName("fileAddFolder")] public string? FileAddFolder { get; set; }
    [JsonPropertyName("pdfExportFolder")] public string? PdfExportFolder { get; set; }

    /// <summary>
    /// Builds new DTO instances on each call, so the payload holds no references to the model's
    /// config objects; enums become plain integer casts or the strings chosen by the mappers below.
    /// </summary>
    public static PrefsPayload From(AppPreferences p)
    {
        return new PrefsPayload
        {
            Engine = new EngineDto
            {
                Ebur128Enabled = p.EngineConfig.Ebur128Enabled,
                GatingMode = (int)p.EngineConfig.GatingMode,
                TruePeakEnabled = p.EngineConfig.TruePeakEnabled,
                AtscEnabled = p.EngineConfig.AtscEnabled,
                LeqEnabled = p.EngineConfig.LeqEnabled,
                LeqMode = (int)p.EngineConfig.LeqMode,
                HistogramEnabled = p.EngineConfig.HistogramEnabled,
                EbuDrawMode = DrawModeToString(p.EngineConfig.EbuDrawMode),
                AtscDrawMode = DrawModeToString(p.EngineConfig.AtscDrawMode),
            },
            Histo = new HistoDto
            {
                TargetLUFS = p.HistoConfig.TargetLUFS,
                HalfSpanLU = p.HistoConfig.HalfSpanLU,
                ZoneLU = p.HistoConfig.ZoneLU,
                EbuMode = DrawModeToString(p.HistoConfig.EbuDrawMode),
                AtscMode = DrawModeToString(p.HistoConfig.AtscDrawMode),
                HistoMode = HistogramModeToString(p.HistoConfig.Mode),
            },
            GeneratedBy = p.GeneratedBy,
            FileAddFolder = p.FileAddFolder,
            PdfExportFolder = p.PdfExportFolder,
        };
    }

    public void ApplyTo(AppPreferences p)
    {
        // A section given as JSON null leaves the property null; replacing it with a fresh DTO
        // lets the reads below fall back to the initializer defaults instead of dereferencing
        // null.
        Engine ??= new();
        Histo ??= new();
        p.EngineConfig.Ebur128Enabled    = Engine.Ebur128Enabled;
        // Enum.IsDefined rejects an integer with no named GatingMode member, such as 99, and the
        // setting becomes G10 rather than an undefined enum value.
        p.EngineConfig.GatingMode        = Enum.IsDefined(typeof(GatingMode), Engine.GatingMode)
            ? (GatingMode)Engine.GatingMode : GatingMode.G10;
        p.EngineConfig.TruePeakEnabled   = Engine.TruePeakEnabled;
        p.EngineConfig.AtscEnabled       = Engine.AtscEnabled;
        p.EngineConfig.LeqEnabled        = Engine.LeqEnabled;
        p.EngineConfig.LeqMode           = Enum.IsDefined(typeof(LeqMode), Engine.LeqMode)
            ? (LeqMode)Engine.LeqMode : LeqMode.A;
        p.EngineConfig.HistogramEnabled  = Engine.HistogramEnabled;
        // These fallbacks match the DTO initializers, so a missing key and an unrecognised string
        // both end up as Fill for EBU and Line for ATSC.
        p.EngineConfig.EbuDrawMode       = DrawModeFrom(Engine.EbuDrawMode, HistoDrawMode.Fill);
        p.EngineConfig.AtscDrawMode      = DrawModeFrom(Engine.AtscDrawMode, HistoDrawMode.Line);

        p.HistoConfig.TargetLUFS = Histo.TargetLUFS;
        p.HistoConfig.HalfSpanLU = Histo.HalfSpanLU;
        p.HistoConfig.ZoneLU     = Histo.ZoneLU;
        p.HistoConfig.EbuDrawMode = DrawModeFrom(Histo.EbuMode, HistoDrawMode.Fill);
        p.HistoConfig.AtscDrawMode = DrawModeFrom(Histo.AtscMode, HistoDrawMode.Line);
        p.HistoConfig.Mode = HistogramModeFrom(Histo.HistoMode, HistogramMode.ShortTerm);

        // These are copied as read, so a null or absent value clears the model's field.
        p.GeneratedBy    = GeneratedBy;
        p.FileAddFolder  = FileAddFolder;
        p.PdfExportFolder = PdfExportFolder;
    }

    /// <summary>
    /// Every value other than Off and Line, Fill included, is written as "fill".
    /// </summary>
    private static string DrawModeToString(HistoDrawMode m) => m switch
    {
        HistoDrawMode.Off  => "off",
        HistoDrawMode.Line => "line",
        _ => "fill",
    };

    /// <summary>
    /// Matching is exact and case-sensitive: "Fill", an empty string or null all return the
    /// fallback.
    /// </summary>
    private static HistoDrawMode DrawModeFrom(string? s, HistoDrawMode fallback) => s switch
    {
        "off"  => HistoDrawMode.Off,
        "line" => HistoDrawMode.Line,
        "fill" => HistoDrawMode.Fill,
        _ => fallback,
    };

    /// <summary>
    /// Only ShortTerm is written as "Short-term"; every other mode is written as "integrated",
    /// which HistogramModeFrom reads back as PseudoIntegrated.
    /// </summary>
    private static string HistogramModeToString(HistogramMode m) => m switch
    {
        HistogramMode.ShortTerm => "Short-term",
        _ => "integrated",
    };

    private static HistogramMode HistogramModeFrom(string? s, HistogramMode fallback) => s switch
    {
        "Short-term" => HistogramMode.ShortTerm,
        "integrated" => HistogramMode.PseudoIntegrated,
        _ => fallback,
    };
}

/// <summary>
/// Gating and Leq modes are held as raw integers so that ApplyTo can validate them; draw modes are
/// held as lowercase strings.
/// </summary>
internal sealed class EngineDto
{
    public bool Ebur128Enabled { get; set; } = true;
    public int GatingMode { get; set; } = (int)Models.GatingMode.G10;
    public bool TruePeakEnabled { get; set; } = true;
    public bool AtscEnabled { get; set; }
    public bool LeqEnabled { get; set; }
    public int LeqMode { get; set; }
    public bool HistogramEnabled { get; set; }
    public string EbuDrawMode { get; set; } = "fill";
    public string AtscDrawMode { get; set; } = "line";
}

/// <summary>
/// The initializers give a target of -18 with HalfSpanLU 20 and ZoneLU 2 when the JSON omits those
/// keys.
/// </summary>
internal sealed class HistoDto
{
    public double TargetLUFS { get; set; } = -18;
    public double HalfSpanLU { get; set; } = 20;
    public double ZoneLU { get; set; } = 2;
    public string EbuMode { get; set; } = "fill";
    public string AtscMode { get; set; } = "line";
    public string HistoMode { get; set; } = "Short-term";
}
