using System.Windows;
using System.Windows.Controls;


using OfflineAnalyzer.App.ViewModels;

namespace OfflineAnalyzer.App.Views;

/// <summary>Dependency controls wired into the view, matching the Mac originals: Ebur128 and TruePeak
/// stay locked together, and the histogram is switched off when both Ebur128 and ATSC are off.</summary>
public partial class EnginePanel : UserControl
{
    public EnginePanel() => InitializeComponent();

    private MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>
    /// Keeps TruePeak equal to Ebur128, and clears the histogram only when Ebur128 is off and ATSC
    /// is also off.
    /// </summary>
    private void Ebu_Changed(object sender, RoutedEventArgs e)
    {
        var config = Vm?.EngineConfig;
        // The handler can fire before the DataContext is set; with no config there is nothing to
        // sync.
        if (config is null)
        {
            return;
        }
        var on = config.Ebur128Enabled;
        config.TruePeakEnabled = on;
        if (!on && !config.AtscEnabled)
        {
            config.HistogramEnabled = false;
        }
    }

    /// <summary>
    /// Mirror of Ebu_Changed; setting Ebur128 here is what keeps the two flags in lockstep from
    /// either side.
    /// </summary>
    private void TruePeak_Changed(object sender, RoutedEventArgs e)
    {
        var config = Vm?.EngineConfig;
        if (config is not null)
        {
            config.Ebur128Enabled = config.TruePeakEnabled; // Mac: TruePeak.didSet { ebur128 = truePeak }
        }
    }
}
