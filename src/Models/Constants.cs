/*
 * Enumerations with fixed integer values selecting histogram mode, gating, Leq weighting and
 * histogram drawing style.
 */
namespace OfflineAnalyzer.App.Models;

public enum HistogramMode
{
    ShortTerm = 0,
    PseudoIntegrated = 1,
}

public enum GatingMode
{
    Ungated = 0,
    G8 = 1,
    G10 = 2,
}

public enum LeqMode
{
    A = 0,
    C = 1,
    M = 2,
}

public enum HistoDrawMode
{
    Off = 0,
    Line = 1,
    Fill = 2,
}
