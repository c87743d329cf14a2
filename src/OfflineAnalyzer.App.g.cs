#pragma warning disable CS1591

using System;
using System.Linq;

namespace XamlGeneratedNamespace {
    
    
    /// <summary>
    /// GeneratedInternalTypeHelper
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public sealed class GeneratedInternalTypeHelper : global::System.Windows.Markup.InternalTypeHelper {
        
        /// <summary>
        /// CreateInstance
        /// </summary>
        protected override object CreateInstance(global::System.Type type, global::System.Globalization.CultureInfo culture) {
            return global::System.Activator.CreateInstance(type, ((global::System.Reflection.BindingFlags)((((global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic) 
                            | global::System.Reflection.BindingFlags.Public) 
                            | global::System.Reflection.BindingFlags.CreateInstance))), null, null, culture);
        }
        
        /// <summary>
        /// GetPropertyValue
        /// </summary>
        protected override object GetPropertyValue(global::System.Reflection.PropertyInfo propertyInfo, object target, global::System.Globalization.CultureInfo culture) {
            return propertyInfo.GetValue(target, global::System.Reflection.BindingFlags.Default, null, null, culture);
        }
        
        /// <summary>
        /// SetPropertyValue
        /// </summary>
        protected override void SetPropertyValue(global::System.Reflection.PropertyInfo propertyInfo, object target, object value, global::System.Globalization.CultureInfo culture) {
            propertyInfo.SetValue(target, value, global::System.Reflection.BindingFlags.Default, null, null, culture);
        }
        
        /// <summary>
        /// CreateDelegate
        /// </summary>
        protected override global::System.Delegate CreateDelegate(global::System.Type delegateType, object target, string handler) {
            return ((global::System.Delegate)(target.GetType().InvokeMember("_CreateDelegate", ((global::System.Reflection.BindingFlags.InvokeMethod | global::System.Reflection.BindingFlags.Instance) 
                            | global::System.Reflection.BindingFlags.NonPublic), null, target, new object[] {
                            delegateType,
                            handler})));
        }
        
        /// <summary>
        /// AddEventHandler
        /// </summary>
        protected override void AddEventHandler(global::System.Reflection.EventInfo eventInfo, object target, global::System.Delegate handler) {
            eventInfo.AddEventHandler(target, handler);
        }
    }
}

namespace OfflineAnalyzer.App {
    /// <summary>
    /// App
    /// </summary>
    public class App : global::System.Windows.Application {
        
        private bool _mainOpened;

        private bool _contentLoaded;

        protected override void OnStartup(global::System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            try
            {
                // Preflight the native components before any analysis can run.
                if (!OfflineAnalyzer.App.Native.NativeResolver.Preflight(out var preflightMessage))
                {
                    global::System.Windows.MessageBox.Show(
                        "Offline Analyzer could not load its native components:\n\n" + preflightMessage +
                        "\n\nSee BUILDING.md ▸ Packaging for the required DLLs.",
                        "Missing native components",
                        global::System.Windows.MessageBoxButton.OK,
                        global::System.Windows.MessageBoxImage.Error);
                    Shutdown();
                    return;
                }

                // Open the main window only when the stored licence is authorised; otherwise show the gate.
                OfflineAnalyzer.App.Services.LicenseService.Shared.Initialise();

                if (OfflineAnalyzer.App.Services.LicenseService.Shared.IsAuthorized())
                    OpenMain();
                else
                    OpenLicenseGate();
            }
            catch (global::System.Exception ex)
            {
                Fatal("Offline Analyzer failed to start.", ex);
                throw;
            }
        }

        protected override void OnExit(global::System.Windows.ExitEventArgs e)
        {
            try { OfflineAnalyzer.App.Services.AppPreferences.Shared.Flush(); } catch { }
            base.OnExit(e);
        }

        private void Fatal(string title, global::System.Exception ex)
        {
            var msg = $"{title}\n\n{ex.GetType().Name}: {ex.Message}\n\n" +
                      (ex.InnerException != null ? $"Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}\n\n" : "");
            if (OfflineAnalyzer.App.Services.Logger.IsEnabled)
                msg += "Full details:\n" + OfflineAnalyzer.App.Services.Logger.LogFilePath;
            global::System.Windows.MessageBox.Show(msg, title, global::System.Windows.MessageBoxButton.OK, global::System.Windows.MessageBoxImage.Error);
        }

        private void OnDispatcherUnhandledException(object sender, global::System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            var result = global::System.Windows.MessageBox.Show(
                e.Exception.Message + "\n\nDetails were written to the log.\n\nChoose Yes to keep working, or No to exit.",
                "Unexpected error", global::System.Windows.MessageBoxButton.YesNo, global::System.Windows.MessageBoxImage.Warning);
            e.Handled = result == global::System.Windows.MessageBoxResult.Yes;
        }

        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InstallGlobalHandlers()
        {
            global::System.AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            global::System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        private static void OnDomainUnhandledException(object sender, global::System.UnhandledExceptionEventArgs e)
        {
            _ = e.ExceptionObject;
        }

        private static void OnUnobservedTaskException(object? sender, global::System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            e.SetObserved();
        }

        private void OpenMain()
        {
            var main = new MainWindow
            {
                DataContext = new OfflineAnalyzer.App.ViewModels.MainViewModel()
            };
            MainWindow = main;
            main.Show();
            // Autosave is switched on once the application is idle, after the window has settled.
            Dispatcher.BeginInvoke(new global::System.Action(OfflineAnalyzer.App.Services.AppPreferences.Shared.EnableAutosave),
                                   global::System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // No valid licence: show only the licence gate.
        private void OpenLicenseGate()
        {
            var vm = new OfflineAnalyzer.App.ViewModels.LicenseViewModel();
            var gate = new OfflineAnalyzer.App.Views.LicenseWindow { DataContext = vm };

            vm.Activated += (_, _) => Dispatcher.Invoke(() =>
            {
                if (_mainOpened) return;
                _mainOpened = true;
                OpenMain();
                gate.Close();            // closed-gate handler sees _mainOpened and doesn't shut down
            });
            gate.Closed += (_, _) => { if (!_mainOpened) Shutdown(); };

            gate.Show();
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            global::System.Uri resourceLocater = new global::System.Uri("/OfflineAnalyzer.App;V3.0.0.0;component/app.xaml", global::System.UriKind.Relative);
            
            #line 1 "..\..\..\App.xaml"
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [global::System.STAThreadAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
        public static void Main() {
            OfflineAnalyzer.App.App app = new OfflineAnalyzer.App.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

namespace OfflineAnalyzer.App {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public class MainWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector {
        
        private bool _syncing;
        #pragma warning disable 0169
        #pragma warning restore 0169
        
        #line 36 "..\..\..\MainWindow.xaml"
        internal global::System.Windows.Controls.Border DropZone;
        
        #line default
        #line hidden
        
        #line 50 "..\..\..\MainWindow.xaml"
        internal global::System.Windows.Controls.ListBox FileList;
        
        #line default
        #line hidden
        
        #line 61 "..\..\..\MainWindow.xaml"
        internal global::System.Windows.Controls.ListBox SummaryList;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        // Typed accessor for the view-model behind DataContext.
        private OfflineAnalyzer.App.ViewModels.MainViewModel Vm => DataContext as OfflineAnalyzer.App.ViewModels.MainViewModel;

        public MainWindow()
        {
            InitializeComponent();
        }

        // Either list drives the inspector: mirror its selection to the other list first, then
        // hand the whole selection back to the view-model.
        private void FileList_SelectionChanged(object sender, global::System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_syncing) return;
            MirrorSelection(FileList, SummaryList);
            PushSelection(FileList.SelectedItems);
        }

        private void SummaryList_SelectionChanged(object sender, global::System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_syncing) return;
            MirrorSelection(SummaryList, FileList);
            PushSelection(SummaryList.SelectedItems);
        }

        private void PushSelection(global::System.Collections.IList selected)
        {
            Vm?.SetSelection(selected.OfType<OfflineAnalyzer.App.Models.FileResult>().ToList());
        }

        // Mirror source's selection onto target, without echoing back. Only items the target
        // holds are selected there.
        private void MirrorSelection(global::System.Windows.Controls.ListBox source, global::System.Windows.Controls.ListBox target)
        {
            _syncing = true;
            try
            {
                target.SelectedItems.Clear();
                foreach (var item in source.SelectedItems.OfType<object>())
                    if (target.Items.Contains(item)) target.SelectedItems.Add(item);
            }
            finally { _syncing = false; }
        }

        // Backspace / Delete removes the selected files from the file list.
        private void FileList_PreviewKeyDown(object sender, global::System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key is global::System.Windows.Input.Key.Back or global::System.Windows.Input.Key.Delete)
            {
                Vm?.RemoveSelectedCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void Window_DragOver(object sender, global::System.Windows.DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(global::System.Windows.DataFormats.FileDrop)
                      ? global::System.Windows.DragDropEffects.Copy
                      : global::System.Windows.DragDropEffects.None;
            DropZone.Tag = "active";
            e.Handled = true;
        }

        private void Window_DragLeave(object sender, global::System.Windows.DragEventArgs e) => DropZone.Tag = null;

        private void Window_Drop(object sender, global::System.Windows.DragEventArgs e)
        {
            DropZone.Tag = null;
            if (e.Data.GetDataPresent(global::System.Windows.DataFormats.FileDrop)
                && e.Data.GetData(global::System.Windows.DataFormats.FileDrop) is string[] paths)
                Vm?.AddDroppedPaths(paths);
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            global::System.Uri resourceLocater = new global::System.Uri("/OfflineAnalyzer.App;V3.0.0.0;component/mainwindow.xaml", global::System.UriKind.Relative);
            
            #line 1 "..\..\..\MainWindow.xaml"
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
        internal global::System.Delegate _CreateDelegate(global::System.Type delegateType, string handler) {
            return global::System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 27 "..\..\..\MainWindow.xaml"
            ((OfflineAnalyzer.App.MainWindow)(target)).Drop += this.Window_Drop;
            
            #line default
            #line hidden
            
            #line 27 "..\..\..\MainWindow.xaml"
            ((OfflineAnalyzer.App.MainWindow)(target)).DragOver += this.Window_DragOver;
            
            #line default
            #line hidden
            
            #line 27 "..\..\..\MainWindow.xaml"
            ((OfflineAnalyzer.App.MainWindow)(target)).DragLeave += this.Window_DragLeave;
            
            #line default
            #line hidden
            return;
            case 2:
            this.DropZone = ((global::System.Windows.Controls.Border)(target));
            return;
            case 3:
            this.FileList = ((global::System.Windows.Controls.ListBox)(target));
            
            #line 51 "..\..\..\MainWindow.xaml"
            this.FileList.SelectionChanged += this.FileList_SelectionChanged;
            
            #line default
            #line hidden
            
            #line 56 "..\..\..\MainWindow.xaml"
            this.FileList.PreviewKeyDown += this.FileList_PreviewKeyDown;
            
            #line default
            #line hidden
            return;
            case 4:
            this.SummaryList = ((global::System.Windows.Controls.ListBox)(target));
            
            #line 62 "..\..\..\MainWindow.xaml"
            this.SummaryList.SelectionChanged += this.SummaryList_SelectionChanged;
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

namespace OfflineAnalyzer.App.Views {
    
    
    /// <summary>
    /// AboutWindow
    /// </summary>
    public class AboutWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector {
        
        #pragma warning disable 0169
        #pragma warning restore 0169
        
        #line 29 "..\..\..\..\Views\AboutWindow.xaml"
        internal global::System.Windows.Controls.TextBlock VersionText;
        
        #line default
        #line hidden
        
        #line 31 "..\..\..\..\Views\AboutWindow.xaml"
        internal global::System.Windows.Controls.TextBlock LicenseText;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;

        public AboutWindow()
        {
            InitializeComponent();
            VersionText.Text = "Version " + OfflineAnalyzer.App.Services.AppInfo.Version;
            var lic = OfflineAnalyzer.App.Services.LicenseService.Shared;
            if (lic.IsAuthorized())
            {
                var days = lic.DaysRemaining();
                var email = lic.Email();
                string core = days < 0 ? "Licence: active" : $"Licence: {days} day(s) remaining";
                LicenseText.Text = string.IsNullOrEmpty(email) ? core : core + "\n" + email;
            }
            else
            {
                LicenseText.Text = "Not licensed";
            }
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            global::System.Uri resourceLocater = new global::System.Uri("/OfflineAnalyzer.App;V3.0.0.0;component/views/aboutwindow.xaml", global::System.UriKind.Relative);
            
            #line 1 "..\..\..\..\Views\AboutWindow.xaml"
            global::System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.20.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.VersionText = ((global::System.Windows.Controls.TextBlock)(target));
            return;
            case 2:
            this.LicenseText = ((global::System.Windows.Controls.TextBlock)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }

    /// <summary>bool → Visibility (Collapsed when false).</summary>
    public sealed class BoolToVisibilityConverter : global::System.Windows.Data.IValueConverter
    {
        public bool Invert { get; set; }

        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            bool b = v is bool bb && bb;
            if (Invert) b = !b;
            return b ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed;
        }
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => v is global::System.Windows.Visibility viss && viss == global::System.Windows.Visibility.Visible;
    }

    public sealed class InvertBoolToVisibilityConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => v is bool b && b ? global::System.Windows.Visibility.Collapsed : global::System.Windows.Visibility.Visible;
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>null or empty string → Visible, anything else → Collapsed. <c>Invert</c> swaps the two.</summary>
    public sealed class NullToVisibilityConverter : global::System.Windows.Data.IValueConverter
    {
        public bool Invert { get; set; }
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            bool isNull = v is null || (v is string s && s.Length == 0);
            if (Invert) isNull = !isNull;
            return isNull ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed;
        }
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    public sealed class EnumToVisibilityConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object? v, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            return v?.ToString() == global::System.Convert.ToString(p)
                ? global::System.Windows.Visibility.Visible
                : global::System.Windows.Visibility.Collapsed;
        }
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    public sealed class InverseBoolConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => v is bool b && b ? false : true;
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => v is bool b && b ? false : true;
    }

    public sealed class ZeroToVisibilityConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => v is int n && n == 0 ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    public sealed class NonZeroToVisibilityConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => v is int n && n > 0 ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Enabled (true) unless the bound flag is true.
    /// </summary>
    public sealed class BoolToEnabledConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => v is bool b && b ? false : true;
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Metric → "−30.9 LUFS". The parameter picks the unit (LU, DB, DBFS or BARE for none);
    /// anything else gets LUFS.
    /// </summary>
    public sealed class MetricConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            double? value = v switch
            {
                double d => d,
                float f => f,
                _       => null
            };

            var unit = (p as string) switch
            {
                "LU"           => " LU",
                "DB"           => " dB",
                "DBFS"         => " dBFS",
                "BARE"         => "",
                _              => " LUFS"
            };

            return OfflineAnalyzer.App.Models.Format.LufsString(value, unit);
        }

        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Percentage with no decimals, or one when the parameter is "1"; "—" for non-finite or negative values.
    /// </summary>
    public sealed class PercentConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            if (v is not double d || !double.IsFinite(d) || d < 0) return "—";
            var digits = p is string s && s == "1" ? 1 : 0;
            return d.ToString("F" + digits, global::System.Globalization.CultureInfo.InvariantCulture) + (digits == 1 ? " %" : "%");
        }
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>Seconds → "1 min 39 sec" / "38s" / "" for anything non-positive.</summary>
    public sealed class DurationConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            if (v is not double d || d <= 0) return "";
            var total = (int)d;
            var m = total / 60;
            var s = total % 60;

            if (p as string == "long")
                return m > 0 ? $"{m} min {s} sec" : $"{s} sec";

            return m > 0 ? $"{m}m {s}s" : $"{s}s";
        }
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>48000 → "48 kHz", 44100 → "44.1 kHz".</summary>
    public sealed class SampleRateConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            return v is double hz ? hz switch
            {
                44100 => "44.1 kHz",
                48000 => "48 kHz",
                96000 => "96 kHz",
                _      => $"{(int)hz} Hz"
            } : "";
        }
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>Channel count → channel label.</summary>
    public sealed class ChannelsConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            if (v is not int n) return "";
            return OfflineAnalyzer.App.Models.MultiMonoDetector.FormatLabel(n);
        }
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }

    /// <summary>
    /// Integrated-loudness grid cell: the gating mode in the fourth value picks which of the
    /// first three values is shown.
    /// </summary>
    public sealed class IntegratedCellConverter : global::System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            if (values.Length < 4) return "—";
            var mode = values[3] is OfflineAnalyzer.App.Models.GatingMode m
                ? m
                : OfflineAnalyzer.App.Models.GatingMode.G10;

            double? value = mode switch
            {
                OfflineAnalyzer.App.Models.GatingMode.Ungated => values[2] as double?,
                OfflineAnalyzer.App.Models.GatingMode.G8 => values[1] as double?,
                _ => values[0] as double?,
            };
            return OfflineAnalyzer.App.Models.Format.LufsString(value, "");
        }
        public object[] ConvertBack(object v, Type[] t, object? p, global::System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Per-channel Leq cell: the Leq mode in the fourth value picks the A-, C- or M-weighted
    /// figure from the first three values.
    /// </summary>
    public sealed class LeqCellConverter : global::System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            if (values.Length < 4) return "—";
            var mode = values[3] is OfflineAnalyzer.App.Models.LeqMode l
                ? l
                : OfflineAnalyzer.App.Models.LeqMode.A;
            return mode switch
            {
                OfflineAnalyzer.App.Models.LeqMode.A => OfflineAnalyzer.App.Models.Format.DbTpString(values[0] as double?),
                OfflineAnalyzer.App.Models.LeqMode.C => OfflineAnalyzer.App.Models.Format.DbTpString(values[1] as double?),
                OfflineAnalyzer.App.Models.LeqMode.M => OfflineAnalyzer.App.Models.Format.DbString(values[2] as double?),
                _ => "—",
            };
        }
        public object[] ConvertBack(object v, Type[] t, object? p, global::System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Collapses a stats card unless at least one of its bound values is non-null.
    /// </summary>
    public sealed class HasAnyConverter : global::System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            foreach (var v in values)
                if (v is not null) return global::System.Windows.Visibility.Visible;
            return global::System.Windows.Visibility.Collapsed;
        }
        public object[] ConvertBack(object v, Type[] t, object? p, global::System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }

    public sealed class ModeHighlightConverter : global::System.Windows.Data.IMultiValueConverter
    {
        private static readonly global::System.Windows.Media.Brush Accent =
            new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(69, 135, 237));
        private static readonly global::System.Windows.Media.Brush Default =
            new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(230, 232, 235));

        static ModeHighlightConverter()
        {
            Accent.Freeze();
            Default.Freeze();
        }

        public object Convert(object[] values, Type t, object? p, global::System.Globalization.CultureInfo c)
        {
            bool selected = values.Length >= 2 && Equals(values[0], values[1]);
            return (p as string) switch
            {
                "weight"  => selected ? global::System.Windows.FontWeights.SemiBold : global::System.Windows.FontWeights.Normal,
                "chevron" => selected ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed,
                _          => selected ? Accent : Default
            };
        }

        public object[] ConvertBack(object v, Type[] t, object? p, global::System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }

    public sealed class HistogramModeHintConverter : global::System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => v is OfflineAnalyzer.App.Models.HistogramMode m && m == OfflineAnalyzer.App.Models.HistogramMode.PseudoIntegrated
                ? "τ↑ 8 s  ·  τ↓ 24 s"
                : "[3/s Win Average";
        public object ConvertBack(object v, Type t, object? p, global::System.Globalization.CultureInfo c)
            => global::System.Windows.DependencyProperty.UnsetValue;
    }
}
