using LiveAIHost.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Navigation;
using LiveAIHost.Views.Pages;
using Serilog;
using System;
using System.Linq;

namespace LiveAIHost.Views.Pages
{
    /// <summary>
    /// Dashboard page - main control panel for stream status and quick actions.
    /// Responsibilities:
    /// - Display stream status and controls
    /// - Show TikTok username + live status
    /// - Handle Start/Stop streaming button
    /// - Display quick statistics
    /// - Handle TikTok live connection (Connect/Disconnect button)
    /// </summary>
    public sealed partial class DashboardPage : Page
    {
        private readonly DashboardViewModel _viewModel;

        public DashboardPage()
        {
            this.InitializeComponent();

            // Get ViewModel from DI
            var app = Application.Current as App;
            // Throws when App, its provider or the registration is missing. Nothing below runs
            // without a view model.
            _viewModel = app?.Services?.GetService(typeof(DashboardViewModel)) as DashboardViewModel
                ?? throw new InvalidOperationException("DashboardViewModel not found");

            this.DataContext = _viewModel;

            // Subscribe to property changes for UI updates
            WireUpBindings();

            Log.Information("DashboardPage initialized");
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Activate ViewModel when page becomes visible
            _viewModel.OnActivated();
        }

        /// <summary>
        /// Wire up one-way data bindings for text and colors.
        /// </summary>
        private void WireUpBindings()
        {
            // Subscribe to ViewModel changes
            _viewModel.PropertyChanged += (s, e) =>
            {
                // Status colours and licence texts are set by hand here rather than bound, so each
                // refreshes only when its exact property name is raised. The handler touches
                // controls directly, so these changes must be raised on the UI thread.
                if (e.PropertyName == nameof(_viewModel.ConnectionStatusColor))
                {
                    StatusIndicator.Fill = CreateStatusBrush(_viewModel.ConnectionStatusColor);
                }
                if (e.PropertyName == nameof(_viewModel.TiktokLiveStatusColor))
                {
                    TikTokStatusIndicator.Fill = CreateStatusBrush(_viewModel.TiktokLiveStatusColor);
                }
                if (e.PropertyName == nameof(_viewModel.LicensePackage))
                {
                    // A null package or expiry falls back to "N/A", the same text the XAML starts
                    // with. Accounts and devices take the value as is.
                    LicensePackageText.Text = _viewModel.LicensePackage ?? "N/A";
                }
                if (e.PropertyName == nameof(_viewModel.LicenseAccountsUsage))
                {
                    LicenseAccountsText.Text = _viewModel.LicenseAccountsUsage;
                }
                if (e.PropertyName == nameof(_viewModel.LicenseDevicesUsage))
                {
                    LicenseDevicesText.Text = _viewModel.LicenseDevicesUsage;
                }
                if (e.PropertyName == nameof(_viewModel.LicenseExpiryDisplay))
                {
                    LicenseExpiryText.Text = _viewModel.LicenseExpiryDisplay ?? "N/A";
                }
            };

            // Text bindings
            StatusLabel.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(_viewModel.StreamStatus)));
            ConnectionStatusText.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(_viewModel.ConnectionStatusText)));
            
            // Update TikTok status display to use consolidated property
            TikTokStatusLabel.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(_viewModel.TiktokLiveStatusText)));
            UsernameText.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(_viewModel.TiktokUsername)));

            // Statistics bindings
            RepliesCount.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(_viewModel.TotalRepliesToday)));
            GiftsCount.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(_viewModel.TotalGiftsToday)));
            LikesCount.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(_viewModel.TotalLikesToday)));
            IncomeCount.SetBinding(TextBlock.TextProperty, CreateBinding(nameof(_viewModel.EstimatedIncome)));

            // Button text and command bindings
            ActionButton.SetBinding(ContentControl.ContentProperty, CreateBinding(nameof(_viewModel.ActionButtonText)));
            // The command instance is read once here, not bound, so replacing the command object
            // on the view model later would not reach the button.
            ActionButton.Command = _viewModel.StartStopStreamCommand;

            // TikTok control button text and command bindings
            TikTokLiveActionButton.SetBinding(ContentControl.ContentProperty, CreateBinding(nameof(_viewModel.TiktokLiveActionButtonText)));
            TikTokLiveActionButton.SetBinding(Control.IsEnabledProperty, CreateBinding(nameof(_viewModel.IsTikTokLiveActionEnabled)));
            TikTokLiveActionButton.Command = _viewModel.ConnectDisconnectTikTokLiveCommand;

            // Indicator circle color bindings
            StatusIndicator.Fill = CreateStatusBrush(_viewModel.ConnectionStatusColor);
            // The handler above reacts only to later changes, so both indicators get their current
            // colour here. The licence texts get no such initial value and keep their XAML text
            // until a change is raised.
            TikTokStatusIndicator.Fill = CreateStatusBrush(_viewModel.TiktokLiveStatusColor);
        }

        /// <summary>
        /// Create one-way binding to ViewModel property.
        /// </summary>
        private Binding CreateBinding(string propertyName)
        {
            // Source is set explicitly, so these bindings follow the view model even if
            // DataContext is later replaced.
            return new Binding
            {
                Source = _viewModel,
                Path = new PropertyPath(propertyName),
                Mode = BindingMode.OneWay
            };
        }

        /// <summary>
        /// Create brush from color name.
        /// </summary>
        private static Microsoft.UI.Xaml.Media.SolidColorBrush CreateStatusBrush(string colorName)
        {
            // Matching is exact and case-sensitive: "green", null or any unlisted name all yield
            // red.
            var color = colorName switch
            {
                "Green" => Windows.UI.Color.FromArgb(255, 16, 124, 16),
                "Orange" => Windows.UI.Color.FromArgb(255, 255, 140, 0),
                "Yellow" => Windows.UI.Color.FromArgb(255, 255, 200, 0),
                _ => Windows.UI.Color.FromArgb(255, 232, 17, 35) // Red (default/disconnected)
            };
            return new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
        }

        /// <summary>
        /// Handle Settings button click - navigate to Settings page
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Navigate to Settings page through parent Frame
            if (this.Frame.Parent is NavigationView nav)
            {
                // Find Settings menu item
                var settingsItem = nav.MenuItems.OfType<NavigationViewItem>()
                    .FirstOrDefault(item => item.Tag?.ToString() == "Settings");
                // Selecting the item, rather than navigating the Frame, keeps the menu selection
                // in step, and the return avoids a second navigation. With no NavigationView
                // parent or no item tagged "Settings", the Frame navigates directly.
                if (settingsItem != null)
                {
                    nav.SelectedItem = settingsItem;
                    return;
                }
            }

            // Fallback: direct navigation
            this.Frame.Navigate(typeof(SettingsPage));
        }
    }
}
