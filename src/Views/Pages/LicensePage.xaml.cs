/*
 * Resolves a LicenseViewModel from the app's service provider, makes it the DataContext, then
 * connects controls to it in code. The key input is two-way bound, while the trial, status and
 * plan labels are one-way bound. The account, device and grace labels are set by hand from
 * PropertyChanged handlers, so they change only when the view model raises those notifications.
 * Each navigation to the page calls OnActivated.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LiveAIHost.ViewModels;
using Serilog;

namespace LiveAIHost.Views.Pages
{
    /// <summary>
    /// Code-behind for LicensePage
    /// </summary>
    public sealed partial class LicensePage : Page
    {
        /// <summary>
        /// The constructor either assigns this or throws, so it is non-null after construction.
        /// </summary>
        private LicenseViewModel _viewModel = null!;

        public LicenseViewModel ViewModel => _viewModel;

        public LicensePage()
        {
            // Must run before WireUpBindings, which uses the named controls this call creates.
            this.InitializeComponent();

            // Get ViewModel from DI
            _viewModel = (Application.Current as App)?.Services.GetService(typeof(LicenseViewModel)) as LicenseViewModel
                ?? throw new InvalidOperationException("LicenseViewModel not found");

            // Set DataContext
            DataContext = _viewModel;

            // Wire up bindings
            WireUpBindings();

            Log.Information("LicensePage initialized");
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Runs on every navigation to the page, after the constructor has already wired the
            // bindings and handlers.
            _viewModel.OnActivated();
        }

        private void WireUpBindings()
        {
            // Binding License Key
            LicenseKeyInput.SetBinding(TextBox.TextProperty, new Microsoft.UI.Xaml.Data.Binding
            {
                Source = _viewModel,
                Path = new PropertyPath("LicenseKey"),
                Mode = Microsoft.UI.Xaml.Data.BindingMode.TwoWay
            });

            // Activate Button Handler
            ActivateButton.Click += async (s, e) =>
            {
                // Nothing here disables the button, so each click starts another activation call.
                await _viewModel.ActivateLicenseAsync();
            };

            // Trial Status
            TrialLabel.SetBinding(TextBlock.TextProperty, new Microsoft.UI.Xaml.Data.Binding
            {
                Source = _viewModel,
                Path = new PropertyPath("TrialMessage"),
                Mode = Microsoft.UI.Xaml.Data.BindingMode.OneWay
            });

            // Status Message
            StatusLabel.SetBinding(TextBlock.TextProperty, new Microsoft.UI.Xaml.Data.Binding
            {
                Source = _viewModel,
                Path = new PropertyPath("StatusMessage"),
                Mode = Microsoft.UI.Xaml.Data.BindingMode.OneWay
            });

            // Plan Name
            PaketLabel.SetBinding(TextBlock.TextProperty, new Microsoft.UI.Xaml.Data.Binding
            {
                Source = _viewModel,
                Path = new PropertyPath("Paket"),
                Mode = Microsoft.UI.Xaml.Data.BindingMode.OneWay
            });

            // Accounts Used
            _viewModel.PropertyChanged += (s, e) =>
            {
                // A change to either count rewrites the whole label. For example, AccountsUsed 2
                // and AccountsMax 5 give "2/5". Until the first such notification, the label keeps
                // its XAML text.
                if (e.PropertyName == nameof(LicenseViewModel.AccountsUsed) ||
                    e.PropertyName == nameof(LicenseViewModel.AccountsMax))
                {
                    AccountsLabel.Text = $"{_viewModel.AccountsUsed}/{_viewModel.AccountsMax}";
                }
            };

            // Devices Used
            _viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(LicenseViewModel.DevicesUsed) ||
                    e.PropertyName == nameof(LicenseViewModel.DevicesMax))
                {
                    DevicesLabel.Text = $"{_viewModel.DevicesUsed}/{_viewModel.DevicesMax}";
                }
            };

            // Grace Period
            _viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(LicenseViewModel.GracePeriodDaysRemaining))
                {
                    // For example, 3 gives "3 days", and 1 gives "1 days", since no singular form
                    // is chosen.
                    GraceLabel.Text = $"{_viewModel.GracePeriodDaysRemaining} days";
                }
            };
        }
    }
}
