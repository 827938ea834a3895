using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Contacts;
using System;
using System.Threading.Tasks;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>The command for importing the provider's webmail address book and reporting its outcome.</summary>
public sealed partial class WebmailImportViewModel : ObservableObject
{
    private readonly WebmailImport import;

    public WebmailImportViewModel(WebmailImport import)
    {
        this.import = import;
        Accounts = import.EligibleAccounts;
        // Starts on the first eligible account, or null when there is none, which leaves the
        // import command disabled.
        account = Accounts.Count > 0 ? Accounts[0] : null;
    }

    public event Action? Done;

    public string ProviderName => import.ProviderName;

    /// <summary>The webmail address books it reads.</summary>
    public IReadOnlyList<WebmailSource> Offered => import.Offered;

    /// <summary>The accounts that can sign in to the webmail; there is a choice only when there are several.</summary>
    public IReadOnlyList<Account> Accounts { get; }

    public bool ChoosesAccount => Accounts.Count > 1;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImportCommand))] private Account? account;

    /// <summary>The outcome of the last successful import.</summary>
    public WebmailImportResult? Result { get; private set; }

    [ObservableProperty] private string? problem;

    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanImport))]
    private async Task ImportAsync(System.Threading.CancellationToken ct)
    {
        // The account is captured once, so changing the choice while the import runs doesn't
        // change which account it runs for.
        if (Account is not { } from) return;
        // Cleared before each try so an old error isn't left showing beside a new outcome.
        Problem = null;
        try
        {
            Result = await import.RunAsync(from, ct);
            // Done fires only on success; a cancelled run leaves the window as it was, with no
            // message.
            Done?.Invoke();
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebmailImportException e)
        {
            // A refused password already says where to put it right.
            Problem = e.Message;
        }
        catch (Exception e)
        {
            Log.Warn("Webmail import failed", e);
            Problem = "Something went wrong with the import. Details are in the log "
                + "(Help › About › Open the log folder).";
        }
    }

    private bool CanImport() => Account is not null;
}
