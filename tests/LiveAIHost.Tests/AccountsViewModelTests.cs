/*
 * Integration tests that drive AccountsViewModel against the shared live backend and confirm each
 * change by reading it back through a fresh view model. The backend keeps its data across tests,
 * so every username is made unique and counts are compared before and after rather than against
 * fixed numbers. AddAsync and OpenedAsync cover the two ways a view model fills its list: adding
 * an account locally, or reloading on activation.
 */
using LiveAIHost.ViewModels;
using Xunit;

namespace LiveAIHost.Tests;

/// <summary>
/// Being in the backend collection makes these tests share the one BackendFixture and run one after
/// another with the other tests that use it.
/// </summary>
[Collection(BackendCollection.Name)]
public class AccountsViewModelTests
{
    private readonly BackendFixture _backend;

    public AccountsViewModelTests(BackendFixture backend) => _backend = backend;

    /// <summary>
    /// The result is cut to 20 characters, so the random hex part shrinks as the prefix grows. For
    /// example, "budi" keeps 15 hex digits after "budi_", while "rudi_live" keeps only 10.
    /// </summary>
    private static string UniqueName(string prefix) => $"{prefix}_{Guid.NewGuid():N}"[..20];

    private async Task<Account> AddAsync(AccountsViewModel viewModel, string username)
    {
        viewModel.NewAccountUsername = username;
        await viewModel.AddAccountAsync();
        // The status is checked first so that a failed add reports its status text instead of a
        // confusing Single failure.
        Assert.Equal("Account added successfully", viewModel.StatusMessage);
        return Assert.Single(viewModel.Accounts, a => a.Username == username);
    }

    /// <summary>
    /// OnActivated is the page's entry and does not hand back its task, so the reload is awaited
    /// through the status it ends with.
    /// </summary>
    private static async Task<AccountsViewModel> OpenedAsync(AccountsViewModel viewModel)
    {
        viewModel.OnActivated();
        // Waiting for an error status as well ends the wait at once when the reload fails, and the
        // assertion below then shows that status.
        await TestEnvironment.WaitUntilAsync(() => viewModel.StatusMessage.StartsWith("Accounts:") || viewModel.StatusMessage.StartsWith("Error"));
        Assert.StartsWith("Accounts:", viewModel.StatusMessage);
        return viewModel;
    }

    [Fact]
    public async Task AddedAccounts_AreListed_AndASwitchSurvivesAReload()
    {
        var viewModel = new AccountsViewModel(_backend.Api);
        var budi = await AddAsync(viewModel, UniqueName("budi"));
        var sari = await AddAsync(viewModel, UniqueName("sari"));
        Assert.Equal(string.Empty, viewModel.NewAccountUsername);

        await viewModel.SelectAccountAsync(sari);
        Assert.Same(sari, viewModel.SelectedAccount);

        // A new view model has no local state, so what it shows after reloading is what the
        // backend stored, including which account is selected.
        var reloaded = await OpenedAsync(new AccountsViewModel(_backend.Api));
        Assert.Contains(reloaded.Accounts, a => a.Id == budi.Id && a.Username == budi.Username);
        Assert.Equal(sari.Id, reloaded.SelectedAccount?.Id);
    }

    [Fact]
    public async Task SetDefault_MarksOnlyThatAccount()
    {
        var viewModel = new AccountsViewModel(_backend.Api);
        var first = await AddAsync(viewModel, UniqueName("ana"));
        var second = await AddAsync(viewModel, UniqueName("dewi"));

        await viewModel.SetDefaultAccountAsync(first);
        await viewModel.SetDefaultAccountAsync(second);

        // Making the second account the default must clear the flag on the first, and the default
        // account also becomes the selection.
        Assert.Equal(new[] { second }, viewModel.Accounts.Where(a => a.IsDefault));
        Assert.Same(second, viewModel.SelectedAccount);
    }

    [Fact]
    public async Task Update_ChangesUsernameAndStatus()
    {
        var viewModel = new AccountsViewModel(_backend.Api);
        var account = await AddAsync(viewModel, UniqueName("rudi"));
        var renamed = UniqueName("rudi_live");
        var changed = new List<string?>();
        account.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await viewModel.UpdateAccountAsync(account.Id, renamed, AccountStatus.Paused);

        Assert.Equal((renamed, AccountStatus.Paused, "Paused"), (account.Username, account.Status, account.StatusText));
        Assert.Contains(nameof(Account.Username), changed);
        Assert.Contains(nameof(Account.StatusText), changed);
        var reloaded = await OpenedAsync(new AccountsViewModel(_backend.Api));
        Assert.Contains(reloaded.Accounts, a => a.Id == account.Id && a.Username == renamed);
    }

    [Fact]
    public async Task Delete_RemovesTheAccount_AndMovesTheSelection()
    {
        var viewModel = new AccountsViewModel(_backend.Api);
        var doomed = await AddAsync(viewModel, UniqueName("hapus"));
        await viewModel.SelectAccountAsync(doomed);

        await viewModel.DeleteAccountAsync(doomed);

        Assert.DoesNotContain(doomed, viewModel.Accounts);
        // FirstOrDefault covers both cases: the first remaining account, or null when the list is
        // left empty.
        Assert.Same(viewModel.Accounts.FirstOrDefault(), viewModel.SelectedAccount);
        var reloaded = await OpenedAsync(new AccountsViewModel(_backend.Api));
        Assert.DoesNotContain(reloaded.Accounts, a => a.Id == doomed.Id);
    }

    [Fact]
    public async Task BlankUsername_AsksForOne_AndAddsNothing()
    {
        var viewModel = await OpenedAsync(new AccountsViewModel(_backend.Api));
        var count = viewModel.Accounts.Count;

        viewModel.NewAccountUsername = "   ";
        await viewModel.AddAccountAsync();

        Assert.Equal("Please enter account username", viewModel.StatusMessage);
        // The count is reloaded from the backend, which shows the blank name was not stored as
        // well as not listed.
        Assert.Equal(count, (await OpenedAsync(new AccountsViewModel(_backend.Api))).Accounts.Count);
    }
}
