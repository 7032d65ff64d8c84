/*
 * Boots the application. The constructor sets up Serilog logging and builds one
 * dependency-injection container of singletons, which MainWindow and later code reach through the
 * Services property. OnLaunched then starts the backend process, creates the main window, applies
 * the theme saved in local settings, and starts a background update check. When the window closes,
 * the backend manager is asked to stop. The container must exist before MainWindow is created,
 * because the window's constructor resolves its services from it.
 */
using System;
using System.Threading.Tasks;
using LiveAIHost.Diagnostics;
using LiveAIHost.Services;
using LiveAIHost.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Serilog;

namespace LiveAIHost
{
    public partial class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        /// <summary>
        /// Exposes the container built in the constructor; it is set only there, so it is ready
        /// before OnLaunched runs.
        /// </summary>
        public global::System.IServiceProvider Services => _serviceProvider;

        public App()
        {
            InitializeComponent();
            // Setting Handled keeps the framework from ending the process on this exception, so
            // the error is only logged.
            UnhandledException += (sender, e) => { Serilog.Log.Fatal(e.Exception, "Unhandled exception — app akan ditutup"); e.Handled = true; };
            // Initialize Serilog
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(GetLogFilePath())
                .WriteTo.Console()
                .CreateLogger();

            // Configure dependency injection
            var services = new ServiceCollection();
            
            // Services
            services.AddSingleton<IBackendProcessManager, BackendProcessManager>();
            services.AddSingleton<IAppStateService, AppStateService>();
            services.AddSingleton<IConfigService, ConfigService>();
            services.AddSingleton<IApiService, ApiService>();
            services.AddSingleton<IDeviceFingerprintService, DeviceFingerprintService>();
            services.AddSingleton<IAIQueueLoader, AIQueueLoader>();
            services.AddSingleton<AIQueueInbox>();
            services.AddSingleton<IStreamService, StreamService>();
            services.AddSingleton<IHotkeyService, HotkeyService>();
            services.AddSingleton<INotificationService, NotificationService>();
            services.AddSingleton<VoiceService>();
            // Because the concrete type is registered first and IVoiceService resolves to it, both
            // requests return the same single instance rather than two separate singletons.
            services.AddSingleton<IVoiceService>(sp => sp.GetRequiredService<VoiceService>());
            services.AddSingleton<ILocalStorageService, LocalStorageService>();
            
            // ViewModels
            services.AddSingleton<MainViewModel>();
            services.AddSingleton<DashboardViewModel>();
            services.AddSingleton<LiveMonitorViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<AnalyticsViewModel>();
            services.AddSingleton<LicenseViewModel>();
            services.AddSingleton<AccountsViewModel>();
            services.AddSingleton<VoiceProfileViewModel>();
            // UpdateService is resolved by its concrete type in both App and MainWindow, so they
            // share this one instance.
            services.AddSingleton<Services.UpdateService>();

            _serviceProvider = services.BuildServiceProvider();

            Log.Information("Dependency injection configured");
        }

        /// <summary>
        /// Sets the theme on the window's root element. Nothing happens before the window exists or
        /// if its content is not a FrameworkElement. Only the exact strings Light and Dark pick a
        /// fixed theme; any other value, such as System, gives Default, which inherits the
        /// application theme.
        /// </summary>
        public static void ApplyTheme(string theme)
        {
            if (Current is App app
                && app._window?.Content is FrameworkElement root)
            {
                root.RequestedTheme = theme switch
                {
                    "Light" => ElementTheme.Light,
                    "Dark" => ElementTheme.Dark,
                    _ => ElementTheme.Default,
                };
            }
        }

        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            Log.Information("Application launched");
            WindowDiagnostics.Initialize(Log.Logger);

            // Start backend
            _backendManager = Services.GetRequiredService<IBackendProcessManager>();
            // A failed start is only logged, so startup continues and the window is still shown.
            if (!await _backendManager.StartBackendAsync())
            {
                Log.Warning("Backend failed to start, application may not function properly");
            }

            _window = new MainWindow();

            // Apply saved theme before rendering to avoid theme mismatch at startup.
            try
            {
                LocalSettingsStore localSettingsStore = new();
                // Falls back to System when the key is absent, not a string, or blank; ApplyTheme
                // then maps System to Default.
                string savedTheme = localSettingsStore.TryGetValue("Settings.Theme.CurrentTheme", out var rawTheme)
                    && rawTheme is string parsedTheme
                    && !string.IsNullOrWhiteSpace(parsedTheme)
                    ? parsedTheme
                    : "System";

                // Must come after _window is assigned, because ApplyTheme reads the window's
                // content.
                ApplyTheme(savedTheme);
                Log.Information("Theme applied on launch: {Theme}", savedTheme);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Gagal menerapkan theme saat launch");
            }

            // Log window diagnostics
            Log.Information("Window created, running diagnostics...");
            WindowDiagnostics.LogWindowState(_window!);
            _window!.Activate();
            WindowDiagnostics.EnsureWindowVisible(_window);

            // Handle window closing
            _window.Closed += async (s, e) =>
            {
                // Runs alongside MainWindow's own Closed handler, which stops its timer and ends
                // LiveAIHost Python processes.
                await OnWindowClosed();
            };
            // Runs on the thread pool without being awaited, so launch does not wait for the
            // check, and any exception is caught and logged as a warning. A non-null result means
            // an update was downloaded and staged.
            _ = Task.Run(async () =>
            {
                try
                {
                    var update = await Services.GetRequiredService<Services.UpdateService>().CheckInBackgroundAsync();
                    if (update is not null)
                        Log.Information("Update {Version} terunduh — akan dipasang saat restart berikutnya", update);
                }
                catch (Exception ex) { Log.Warning(ex, "Update check gagal"); }
            });
        }

        private async Task OnWindowClosed()
        {
            Log.Information("Application closing...");
            
            // Stop backend gracefully
            if (_backendManager != null)
            {
                // Awaited so the closing log line is written only after the stop attempt finishes.
                await _backendManager.StopBackendAsync(10);
            }
            
            Log.Information("Application closed");
        }

        /// <summary>
        /// Builds a logs folder under the user's roaming AppData and creates it before the file
        /// sink writes there. CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private static string GetLogFilePath()
        {
            var logDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LiveAIHost",
                "logs"
            );
            
            global::System.IO.Directory.CreateDirectory(logDir);
            return System.IO.Path.Combine(logDir, "application-.log");
        }
    }
}
