/*
 * Keeps the account list, the selected account and a status line for a bound UI, and passes each
 * user action to the backend through IApiService. OnActivated fills Accounts and then matches the
 * backend's selected account against that list. Select, add, set-default, update and delete each
 * call the backend first and change local state afterwards. AddAccountAsync reloads the whole
 * list, while the others edit the existing Account objects in place, and every action reports its
 * outcome through StatusMessage.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using LiveAIHost.Services;

namespace LiveAIHost.ViewModels;

public class AccountsViewModel : INotifyPropertyChanged
{
    private readonly IApiService _apiService;
    private ObservableCollection<Account> _accounts = new();
    private Account? _selectedAccount;
    private string _newAccountUsername = string.Empty;
    private string _statusMessage = "Loading accounts...";

    public AccountsViewModel(IApiService apiService)
    {
        _apiService = apiService;
    }

    public ObservableCollection<Account> Accounts
    {
        get => _accounts;
        set => SetProperty(ref _accounts, value);
    }

    public Account? SelectedAccount
    {
        get => _selectedAccount;
        set => SetProperty(ref _selectedAccount, value);
    }

    public string NewAccountUsername
    {
        get => _newAccountUsername;
        set => SetProperty(ref _newAccountUsername, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Fire-and-forget entry point for the view; LoadAccountsAsync catches all of its own
    /// exceptions, so nothing escapes this async void method.
    /// </summary>
    public async void OnActivated()
    {
        await LoadAccountsAsync();
    }

    /// <summary>
    /// Refills the existing collection instead of assigning a new one, so views bound to Accounts
    /// get Clear and Add notifications rather than a property change. A null response leaves the
    /// list and the loading status untouched, and an entry lacking id or username throws into the
    /// catch below.
    /// </summary>
    private async Task LoadAccountsAsync()
    {
        try
        {
            StatusMessage = "Loading accounts...";
            var accounts = await _apiService.GetAsync<List<JsonElement>>("accounts");
            if (accounts != null)
            {
                Accounts.Clear();
                foreach (var acc in accounts)
                {
                    Accounts.Add(new Account
                    {
                        Id = acc.GetProperty("id").GetString() ?? string.Empty,
                        Username = acc.GetProperty("username").GetString() ?? string.Empty,
                    });
                }

                // Load selected account from backend
                var selected = await _apiService.GetAsync<JsonElement>("accounts/selected");
                // When the backend reports a selection whose account_id is not in the freshly
                // loaded list, FirstOrDefault sets SelectedAccount to null.
                if (selected.ValueKind == JsonValueKind.Object)
                {
                    SelectedAccount = Accounts.FirstOrDefault(a => a.Id == selected.GetProperty("account_id").GetString());
                }

                StatusMessage = $"Accounts: {Accounts.Count}";
                Serilog.Log.Information("Accounts loaded: {Count}", Accounts.Count);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            Serilog.Log.Error(ex, "Error loading accounts");
        }
    }

    /// <summary>
    /// Switch active TikTok account
    /// </summary>
    public async Task SelectAccountAsync(Account account)
    {
        if (account == null) return;

        try
        {
            StatusMessage = "Switching account...";
            var result = await _apiService.PostAsync<object>($"accounts/{account.Id}/select", null);
            // A null reply counts as failure: the selection stays as it was and the status keeps
            // showing the switching message.
            if (result != null)
            {
                SelectedAccount = account;
                StatusMessage = $"Switched to: {account.Username}";
                Serilog.Log.Information("Account switched to {Username}", account.Username);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            Serilog.Log.Error(ex, "Error selecting account");
        }
    }

    /// <summary>
    /// Add new TikTok account
    /// </summary>
    public async Task AddAccountAsync()
    {
        if (string.IsNullOrWhiteSpace(NewAccountUsername))
        {
            StatusMessage = "Please enter account username";
            return;
        }

        try
        {
            StatusMessage = "Adding account...";
            var addedUsername = NewAccountUsername;
            // The account id is generated here as a new GUID and sent with the username in
            // snake_case field names.
            var request = new
            {
                account_id = Guid.NewGuid().ToString(),
                tiktok_username = NewAccountUsername,
            };

            var result = await _apiService.PostAsync<object>("accounts", request);
            if (result != null)
            {
                NewAccountUsername = string.Empty;
                // The reload overwrites StatusMessage with the account count, so the success
                // message is set after it to stay visible.
                await LoadAccountsAsync();
                StatusMessage = "Account added successfully";
                Serilog.Log.Information("Account added: {Username}", addedUsername);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            Serilog.Log.Error(ex, "Error adding account");
        }
    }

    /// <summary>
    /// Set account as default
    /// </summary>
    public async Task SetDefaultAccountAsync(Account account)
    {
        // SelectAccountAsync catches its own errors and selects the account only on success, so
        // a failed switch leaves the flags and its status as they are.
        await SelectAccountAsync(account);
        if (SelectedAccount != account) return;
        // Leaves IsDefault true only on the chosen account and false on all others; these flags
        // are changed only locally.
        foreach (var acc in Accounts)
        {
            acc.IsDefault = acc == account;
        }
        StatusMessage = $"Default account: {account.Username}";
    }

    /// <summary>
    /// Sends the new username and the status name in lower case, so an AccountStatus member named
    /// Active goes out as active. An exception from the call propagates to the caller before the
    /// local Account or the status is touched.
    /// </summary>
    public async Task UpdateAccountAsync(string id, string username, AccountStatus status)
    {
        await _apiService.PostAsync<dynamic>($"accounts/{id}", new
        {
            tiktok_username = username,
            status = status.ToString().ToLowerInvariant(),
        });
        var target = Accounts.FirstOrDefault(a => a.Id == id);
        if (target != null)
        {
            target.Username = username;
            target.Status = status;
        }
        StatusMessage = "Account updated.";
    }

    /// <summary>
    /// As with UpdateAccountAsync, a failing backend call throws to the caller and leaves the list
    /// unchanged. Deleting the selected account moves the selection to the first remaining one, or
    /// to null when the list becomes empty.
    /// </summary>
    public async Task DeleteAccountAsync(Account account)
    {
        await _apiService.PostAsync<dynamic>($"accounts/{account.Id}/delete", null);
        Accounts.Remove(account);
        if (SelectedAccount == account)
        {
            SelectedAccount = Accounts.FirstOrDefault();
        }
        StatusMessage = "Account deleted.";
    }

    /// <summary>
    /// Assigns and raises PropertyChanged only when the value differs by object.Equals, which also
    /// handles null on either side; CallerMemberName supplies the calling property's name.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        if (!Equals(field, value))
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
