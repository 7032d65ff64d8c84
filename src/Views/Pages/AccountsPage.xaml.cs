using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LiveAIHost.ViewModels;
using Serilog;

namespace LiveAIHost.Views.Pages
{
    /// <summary>
    /// TikTok accounts: list, add, switch, set default, update and delete.
    /// </summary>
    public sealed partial class AccountsPage : Page
    {
        private readonly AccountsViewModel _viewModel;

        public AccountsPage()
        {
            this.InitializeComponent();

            _viewModel = (Application.Current as App)?.Services.GetService(typeof(AccountsViewModel)) as AccountsViewModel
                ?? throw new InvalidOperationException("AccountsViewModel not found");

            DataContext = _viewModel;
            // Names in value order, so an item's index is the AccountStatus value.
            StatusCombo.ItemsSource = Enum.GetNames<AccountStatus>();

            Log.Information("AccountsPage initialized");
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Reloads the list from the backend on every visit.
            _viewModel.OnActivated();
        }

        /// <summary>
        /// The edit fields follow the selected account, so Update starts from its current values.
        /// </summary>
        private void AccountsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var account = AccountsList.SelectedItem as Account;
            EditUsernameInput.Text = account?.Username ?? string.Empty;
            StatusCombo.SelectedIndex = account is null ? -1 : (int)account.Status;
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync(() => _viewModel.AddAccountAsync());
        }

        private async void SwitchButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedAccount is Account account)
                await RunAsync(() => _viewModel.SelectAccountAsync(account));
        }

        private async void SetDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedAccount is Account account)
                await RunAsync(() => _viewModel.SetDefaultAccountAsync(account));
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedAccount is Account account)
                await RunAsync(() => _viewModel.DeleteAccountAsync(account));
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedAccount is Account account && StatusCombo.SelectedIndex >= 0)
                await RunAsync(() => _viewModel.UpdateAccountAsync(account.Id, EditUsernameInput.Text.Trim(), (AccountStatus)StatusCombo.SelectedIndex));
        }

        /// <summary>
        /// Update and delete let backend errors through; these are async void handlers, so an
        /// error is shown in the status line instead of reaching the dispatcher.
        /// </summary>
        private async Task RunAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Account action failed");
                _viewModel.StatusMessage = $"Error: {ex.Message}";
            }
        }
    }
}
