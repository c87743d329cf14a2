/*
 * Hosts the results detail view; the code-behind only loads its markup, nothing else.
 */
using OfflineAnalyzer.App.Models;
using OfflineAnalyzer.App.Services;
using OfflineAnalyzer.App.ViewModels;

namespace OfflineAnalyzer.App.Views;

public partial class ResultsDetailView : System.Windows.Controls.UserControl
{
    public ResultsDetailView() => InitializeComponent();
}
