/*
 * One-way converters that turn a bound ProcessingState into either an icon glyph string or a
 * colour brush for display.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;


using OfflineAnalyzer.App.Models;

namespace OfflineAnalyzer.App.Views;

/// <summary>Processing-state → Fluent segoe-mdl2 glyph.</summary>
public sealed class StateGlyphConverter : IValueConverter
{
    /// <summary>
    /// Null, a value that is not a ProcessingState, and any state not listed all fall back to the
    /// Pause glyph.
    /// </summary>
    public object Convert(object? v, Type t, object? p, System.Globalization.CultureInfo c)
        => v is ProcessingState s ? s switch
        {
            ProcessingState.Processing => "\uE895",   // Sync
            ProcessingState.Done => "\uE73E",          // CheckMark
            ProcessingState.Failed => "\uEA39",        // Cancel
            _ => "\uE93A"                              // Pause
        } : "\uE93A";
    /// <summary>
    /// Returning UnsetValue means a two-way binding never writes a value back to the source.
    /// </summary>
    public object ConvertBack(object? v, Type t, object? p, System.Globalization.CultureInfo c) => DependencyProperty.UnsetValue;
}

/// <summary>Processing-state → Fluent brush (green/red/muted).</summary>
public sealed class StateBrushConverter : IValueConverter
{
    /// <summary>
    /// The brushes are static, so one instance is created and shared by every converted value.
    /// </summary>
    private static readonly Brush Done = new SolidColorBrush(Color.FromRgb(0x3F, 0xB5, 0x4C));
    private static readonly Brush Failed = new SolidColorBrush(Color.FromRgb(0xE0, 0x4F, 0x4F));
    private static readonly Brush Pending = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0xA0));
    /// <summary>
    /// Processing, any other state and non-state inputs all get the Pending brush, so only Done and
    /// Failed are coloured.
    /// </summary>
    public object Convert(object? v, Type t, object? p, System.Globalization.CultureInfo c)
        => v is ProcessingState s ? s switch
        {
            ProcessingState.Done => Done,
            ProcessingState.Failed => Failed,
            _ => Pending
        } : Pending;
    public object ConvertBack(object? v, Type t, object? p, System.Globalization.CultureInfo c) => DependencyProperty.UnsetValue;
}
