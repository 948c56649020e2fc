/*
 * Launches the WinUI app by loading saved workspace and UI preferences, then creating, showing and
 * starting the main window, and disposing the shared monitoring service once that window closes.
 */
using EvvaTro.Core.Monitoring;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;

namespace EvvaTro.App;

public partial class App : Microsoft.UI.Xaml.Application {
    private Microsoft.UI.Xaml.Window? _window;

    public App() {
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args) {
        LocalWorkspace.Current.LoadPreferences();
        AppUiPreferences.Current.Load();

        MainWindow window = new();
        // Kept in a field so the app still holds the window after OnLaunched returns.
        _window = window;
        window.Closed += (_, _) => LocalCourtMonitoringService.Current.Dispose();
        window.Activate();
        await window.StartAsync();
    }
}
