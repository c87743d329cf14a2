/*
 * Hosts the histogram card; the code-behind only loads its markup.
 */
using OfflineAnalyzer.App.Models;

namespace OfflineAnalyzer.App.Views;

public partial class HistogramCard : System.Windows.Controls.UserControl
{
    public HistogramCard() => InitializeComponent();
}
