/*
 * Shows one waveform row per audio channel for the bound FileResult. Each change to Result starts
 * a load from the shared WaveformStore. Each new load cancels the previous one through a shared
 * token source. Only a load that was not superseded fills the rows, or sets the hint text when no
 * waveforms came back.
 */
using System;
using System.Collections.Generic;
using System.Threading;


using OfflineAnalyzer.App.Models;
using OfflineAnalyzer.App.Rendering;
using OfflineAnalyzer.App.Services;

namespace OfflineAnalyzer.App.Views;

public partial class WaveformCard : System.Windows.Controls.UserControl
{
    public static readonly System.Windows.DependencyProperty ResultProperty =
        System.Windows.DependencyProperty.Register(
            nameof(Result), typeof(FileResult), typeof(WaveformCard),
            new System.Windows.PropertyMetadata(null, OnResultChanged));

    /// <summary>
    /// Token source of the latest load; it is replaced every time Result changes.
    /// </summary>
    private CancellationTokenSource? _cts;

    public WaveformCard() => InitializeComponent();

    public FileResult? Result
    {
        get => (FileResult?)GetValue(ResultProperty);
        set => SetValue(ResultProperty, value);
    }

    private static void OnResultChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        => ((WaveformCard)d).LoadAsync(e.NewValue as FileResult);

    /// <summary>
    /// A slower earlier load that finishes late sees its cancelled token and returns before
    /// touching the view.
    /// </summary>
    private async void LoadAsync(FileResult? result)
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // Clearing first keeps the previous file's rows from showing while the new one loads or
        // when Result is null.
        ChannelRows.ItemsSource = null;
        if (result is null)
        {
            HintText.Text = "";
            return;
        }
        HintText.Text = ""; // Mac shows nothing while loading

        await WaveformStore.Shared.LoadAsync(result, token);
        if (token.IsCancellationRequested)
        {
            return;
        }

        var waveforms = WaveformStore.Shared.WaveformsFor(result);
        if (waveforms is not null && waveforms.Count > 0)
        {
            // When there are fewer labels than channels, the rest are named from one, so index 2
            // becomes "Ch3".
            var labels = WaveformChannelLabels.LabelsFor(result, waveforms.Count);
            var rows = new List<Row>(waveforms.Count);
            for (var i = 0; i < waveforms.Count; i++)
            {
                // Every row gets the same height from RowHeight. For example, 4 channels give
                // 200/4 = 50, and 20 channels give 10, which is raised to 16.
                rows.Add(new Row(i < labels.Count ? labels[i] : $"Ch{i + 1}",
                    new WaveformView { Data = waveforms[i] }, RowHeight(waveforms.Count)));
            }
            ChannelRows.ItemsSource = rows;
        }
        else
        {
            // "Couldn't read waveform" only when the store marked the file as unreadable; otherwise empty.
            HintText.Text = WaveformStore.Shared.DidFail(result.Id) ? "Couldn't read waveform" : "";
        }
    }

    /// <summary>60pt single; 38pt stereo; otherwise 200/n, at least 16pt.</summary>
    private static double RowHeight(int count) => count switch { 1 => 60, 2 => 38, _ => Math.Max(16, 200.0 / count) };

    /// <summary>
    /// One item per channel for the ChannelRows list, carrying its label, its waveform view and its
    /// height.
    /// </summary>
    private sealed record Row(string Label, WaveformView View, double RowHeight);
}
