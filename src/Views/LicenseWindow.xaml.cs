/*
 * Hosts the license window; the code-behind only loads its markup.
 */
using OfflineAnalyzer.App.ViewModels;

namespace OfflineAnalyzer.App.Views;

public partial class LicenseWindow : System.Windows.Window
{
    public LicenseWindow() => InitializeComponent();
}
