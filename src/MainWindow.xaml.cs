/*
 * Hosts the main window: a navigation view that swaps pages in a content frame, a backend status
 * indicator, and an update banner. Its services come from the App container, so it can only be
 * built inside the running App. A three-second dispatcher timer, the constructor and each
 * activation call RefreshBackendStatusAsync. That method asks the API service whether the backend
 * responds and recolors the indicator, and a flag stops these calls from overlapping. Closing the
 * window stops the timer, tells the view model, and kills Python processes whose path names
 * LiveAIHost.
 */
using System;
using System.Threading.Tasks;
using LiveAIHost.Services;
using LiveAIHost.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;

namespace LiveAIHost;

/// <summary>
/// Main application window with NavigationView.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly IApiService _apiService;
    private readonly DispatcherTimer _backendHealthTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    /// <summary>
    /// Set for the length of one check. Timer ticks and window events run on the UI thread, so a
    /// plain bool is enough to make an overlapping call return at once.
    /// </summary>
    private bool _backendHealthCheckInProgress;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// </summary>
    public MainWindow()
    {
        this.InitializeComponent();

        // Get view model from DI
        if (Application.Current is not App app)
            throw new InvalidOperationException("Application services are unavailable.");

        _viewModel = app.Services.GetRequiredService<MainViewModel>();
        _apiService = app.Services.GetRequiredService<IApiService>();
        _backendHealthTimer.Tick += BackendHealthTimer_Tick;
        _backendHealthTimer.Start();
        // Checks once right away so the indicator does not wait for the first tick; the result is
        // not awaited.
        _ = RefreshBackendStatusAsync();

        // Select dashboard by default
        NavView.SelectedItem = DashboardItem;
        NavigateToPage("Dashboard");

        // Set window size explicitly
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1400, 900));

        // Explicitly show the window
        try
        {
            // A failure to show is logged and construction continues.
            AppWindow.Show(true);
            Log.Information("Window explicitly shown");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to explicitly show window");
        }

        // Wire update banner + version text
        var updateService = app.Services.GetRequiredService<Services.UpdateService>();
        VersionText.Text = "Live AI Host v" + updateService.VersionString;
        updateService.UpdateStaged += OnUpdateStaged;
        // UpdatePending covers an update staged before this handler was attached, whose event this
        // window could not see.
        if (updateService.UpdatePending) UpdateBanner.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

        // Handle activation and closing
        this.Activated += MainWindow_Activated;
        this.Closed += MainWindow_Closed;

        Log.Information("Main window initialized");
    }

    private void OnUpdateStaged(string version)
    {
        // UpdateStaged can be raised from App's thread-pool update check, so the banner is changed
        // through the window's UI queue.
        this.DispatcherQueue.TryEnqueue(() =>
        {
            UpdateBanner.Content = "Update v" + version + " siap — klik untuk restart";
            UpdateBanner.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        });
    }

    private void UpdateBanner_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (Application.Current is App app)
            app.Services.GetRequiredService<Services.UpdateService>().ApplyAndRestart();
    }

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Items without a string Tag are ignored, so selecting them does not navigate.
        if (args.SelectedItemContainer is NavigationViewItem item &&
            item.Tag is string tag)
        {
            NavigateToPage(tag);
        }
    }

    private void NavigateToPage(string pageTag)
    {
        // Unknown tags fall back to the Dashboard page. For example, a tag of Reports opens
        // DashboardPage while the log line still records Reports.
        Type pageType = pageTag switch
        {
            "Dashboard" => typeof(Views.Pages.DashboardPage),
            "LiveMonitor" => typeof(Views.Pages.LiveMonitorPage),
            "Settings" => typeof(Views.Pages.SettingsPage),
            "Analytics" => typeof(Views.Pages.AnalyticsPage),
            "VoiceProfile" => typeof(Views.Pages.VoiceProfilePage),
            "License" => typeof(Views.Pages.LicensePage),
            "Accounts" => typeof(Views.Pages.AccountsPage),
            _ => typeof(Views.Pages.DashboardPage)
        };

        // Skipping navigation to the page already shown avoids stacking a duplicate entry in the
        // frame's back stack.
        if (ContentFrame.CurrentSourcePageType != pageType)
        {
            ContentFrame.Navigate(pageType);
        }

        Log.Information("Navigated to {Page}", pageTag);
    }

    private async void BackendHealthTimer_Tick(object sender, object e)
    {
        await RefreshBackendStatusAsync();
    }

    private async Task RefreshBackendStatusAsync()
    {
        if (_backendHealthCheckInProgress)
            return;

        _backendHealthCheckInProgress = true;
        try
        {
            bool connected = await _apiService.IsConnectedAsync();
            // The brushes are looked up by key in the application resources on every check.
            BackendStatusIndicator.Fill = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[connected ? "SuccessBrush" : "ErrorBrush"];
            BackendStatusLabel.Text = connected ? "Ready" : "Offline";
            BackendStatusDetails.Text = connected ? "Backend: siap digunakan" : "Backend: belum merespons";
        }
        catch (Exception ex)
        {
            // Any failure, including one from the API call, shows Offline with its own detail text
            // and is logged instead of propagating.
            BackendStatusIndicator.Fill = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["ErrorBrush"];
            BackendStatusLabel.Text = "Offline";
            BackendStatusDetails.Text = "Backend: pemeriksaan gagal";
            Log.Warning(ex, "Backend health indicator update failed");
        }
        finally
        {
            // Cleared in finally so one failed check never blocks later ones.
            _backendHealthCheckInProgress = false;
        }
    }

    private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        // Any activation other than Deactivated, for example a click into the window, lets the
        // view model react and then refreshes the indicator.
        if (args.WindowActivationState != WindowActivationState.Deactivated)
        {
            await _viewModel.OnWindowActivatedAsync();
            _ = RefreshBackendStatusAsync();
        }
    }

    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        // Stopping and unhooking the timer keeps ticks from updating controls of a closed window.
        _backendHealthTimer.Stop();
        _backendHealthTimer.Tick -= BackendHealthTimer_Tick;
        _viewModel.OnWindowClosed();
        Log.Information("Main window closed");
        
        // Kill Python backend process
        KillPythonBackend();
    }
    
    /// <summary>
    /// Errors are swallowed at both levels. A process that cannot be read or killed does not stop
    /// the loop, and a failure to list processes does not affect closing.
    /// </summary>
    private void KillPythonBackend()
    {
        try
        {
            // Only processes named python are considered.
            var processes = System.Diagnostics.Process.GetProcessesByName("python");
            foreach (var proc in processes)
            {
                try
                {
                    // Only a Python whose path names LiveAIHost is this program's backend, as in
                    // BackendProcessManager.KillStaleBackends; other Python programs are left alone.
                    var path = proc.MainModule?.FileName ?? "";
                    if (path.Contains("LiveAIHost", StringComparison.OrdinalIgnoreCase))
                    {
                        // Kills the whole tree so the backend's child processes end too, then
                        // waits up to 3000 ms for each match before moving on.
                        proc.Kill(entireProcessTree: true);
                        proc.WaitForExit(3000);
                    }
                }
                catch { }
            }
        }
        catch { }
    }
}
