using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Sync;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>
/// The simple one-box setup: an email address and a password, then the account is found,
/// checked, saved and syncing, with no server details shown. Where discovery publishes nothing,
/// guessed servers are tried; providers it still can't name get the plain message, with
/// "Advanced setup" next to it for anyone who knows their settings.
/// </summary>
public sealed partial class AccountSetupViewModel : ObservableObject
{
    private readonly IAccountDiscovery _discovery;
    private readonly IAccountVerifier _verifier;
    private readonly IAccountStore _accounts;
    private readonly ICredentialStore _credentials;
    private readonly SettingsSyncService _sync;
    private readonly ConnectionDetails _details;
    private ServerCandidate? _found;
    private (Account, ServerCandidate)? _verified;
    private Account? _saved;
    private AccountProblem? _lastProblem;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set before the token is cancelled, so the cancellation that follows isn't reported as a
    /// timeout.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Makes Done report at most once, whether it is reached from Finish, the Done button or
    /// Cancel.
    /// </summary>
    private bool _finished;

    /// <param name="discovery">Finds server settings from the address.</param>
    /// <param name="verifier">Checks the credentials.</param>
    /// <param name="accounts">Where the finished account is saved.</param>
    /// <param name="credentials">Where its secrets go.</param>
    /// <param name="sync">Offered as the final step.</param>
    /// <param name="details">Shown for the details an error carries.</param>
    public AccountSetupViewModel(
        IAccountDiscovery discovery, IAccountVerifier verifier, IAccountStore accounts,
        ICredentialStore credentials, SettingsSyncService sync, ConnectionDetails details)
    {
        _discovery = discovery;
        _verifier = verifier;
        _accounts = accounts;
        _credentials = credentials;
        _sync = sync;
        _details = details;
    }

    /// <summary>Raised once, when the setup ends.</summary>
    public event Action<AccountSetupResult>? Finished;

    /// <summary>The window's title and first line: the product's name on first launch, where
    /// there's nothing yet to cancel back to, "Add an account" when there already is.</summary>
    public string Heading => _accounts.GetAll().Count == 0
        ? "Welcome to " + Branding.ProductName
        : "Add an account";

    /// <summary>The password. Kept here rather than bound straight (PasswordBox isn't
    /// bindable).</summary>
    public string Password { get; set; } = "";

    /// <summary>The email address field.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand)),
     NotifyPropertyChangedFor(nameof(IsGmail), nameof(IsYahoo))]
    private string email = "";

    /// <summary>The account's name.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(FinishCommand))]
    private string name = "";

    /// <summary>Which screen is showing.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(FinishCommand)),
     NotifyPropertyChangedFor(nameof(IsSignInStep), nameof(IsNameStep), nameof(IsSyncStep))]
    public partial SetupStep Step { get; private set; }

    /// <summary>Whether the sign-in screen is showing.</summary>
    public bool IsSignInStep => Step == SetupStep.SignIn;

    /// <summary>Whether the naming screen is showing.</summary>
    public bool IsNameStep => Step == SetupStep.Name;

    /// <summary>Whether the sync screen is showing.</summary>
    public bool IsSyncStep => Step == SetupStep.Sync;

    /// <summary>Whether Finish turns Settings sync on. On by default.</summary>
    [ObservableProperty] private bool syncOn = true;

    /// <summary>The address just signed in with, for the last step.</summary>
    [ObservableProperty]
    public partial string? SignedInAs { get; private set; }

    /// <summary>What's currently happening, or what went wrong; shown as-is, no gloss.</summary>
    [ObservableProperty]
    public partial string? Status { get; private set; }

    /// <summary>Whether <see cref="Status"/> is a failure rather than progress.</summary>
    [ObservableProperty]
    public partial bool StatusIsError { get; private set; }

    /// <summary>The details behind <see cref="Status"/>, shown one click away. Set with the
    /// failure and cleared with the next status change.</summary>
    [ObservableProperty]
    public partial AccountProblem? FailureDetails { get; private set; }

    private void Fail(string problem)
    {
        // Setting Status clears FailureDetails through OnStatusChanged, so any details must be
        // assigned after this.
        Status = problem;
        StatusIsError = true;
    }

    private void Fail(AccountProblem problem)
    {
        Fail(problem.Message);
        // Must come after the message. Setting Status first would clear the details again.
        FailureDetails = problem;
    }

    [RelayCommand]
    private void ShowFailureDetails()
    {
        if (FailureDetails is { } problem)
            _details.Show([(Email.Trim(), problem)]);
    }

    /// <summary>Where the sign-in steps apply the provider's notes (which app-password page to
    /// point at), when the address's domain has an entry. Unknown domains get plain steps.</summary>
    public bool IsGmail => _found != null
        ? KnownProviders.IsGmail(_found.Imap.Host)
        : TypedProvider == KnownProviders.Gmail;

    /// <inheritdoc cref="IsGmail"/>
    public bool IsYahoo => _found != null
        ? KnownProviders.IsYahoo(_found.Imap.Host)
        : TypedProvider == KnownProviders.Yahoo;

    private ProviderDefaults? TypedProvider
    {
        get
        {
            var domain = MailDomains.DomainOf(Email);
            return domain == null ? null : KnownProviders.ByAddressDomain(domain);
        }
    }

    /// <summary>
    /// Closing the window (the titlebar ×, where there's already an account). Cancels the
    /// in-flight discovery, which would otherwise keep probing while the driver's gone.
    /// </summary>
    public void Cancel()
    {
        _closing = true;
        // Closing on the sync screen still reports the saved account, and the SyncOn choice is
        // applied.
        _cts?.Cancel();
        if (Step == SetupStep.Sync)
            Done();
    }

    /// <summary>"Sign in" only means something with an address in the box.</summary>
    private bool CanSignIn() => Email.Contains('@');

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        var email = Email.Trim();
        var domain = MailDomains.DomainOf(email) ?? "";
        // This check comes before any network work. The duplicate check below compares addresses
        // ignoring case.
        if (Password.Length == 0)
        {
            Fail("Enter your password.");
            return;
        }

        // One account per address.
        if (_accounts.GetAll().Any(a =>
                string.Equals(a.EmailAddress, email, StringComparison.OrdinalIgnoreCase)))
        {
            Fail(email + " is already set up. Pick it under Settings › Accounts to change it.");
            return;
        }

        // Clears the reason left by an earlier attempt, so it can't be shown for this one.
        _lastProblem = null;
        // One 60-second budget covers the lookup, the guess and every verify. When it runs out,
        // the catch below shows the timeout message.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using (cts)
        {
            // NotBusy reads _cts, so the Advanced button is refreshed only after this is set.
            _cts = cts;
            AdvancedCommand.NotifyCanExecuteChanged(); // disabled while busy
            // Progress<T> posts reports to the context it was created on, so status updates reach
            // the UI thread.
            var progress = new Progress<string>(s => { Status = s; StatusIsError = false; });
            try
            {
                var result = await _discovery.LookUpAsync(email, progress, cts.Token);
                if (result.Problem is { } problem)
                {
                    // The address itself was the problem: guessing can't help, and the message
                    // says what to do.
                    Fail(problem);
                    return;
                }

                // Keeps the previous candidate when this lookup yields neither, so the provider
                // notes don't flicker off.
                _found = result.Found ?? result.Suggestion ?? _found;
                OnPropertyChanged(nameof(IsGmail));
                OnPropertyChanged(nameof(IsYahoo));
                if (result.Found is { } published)
                {
                    // A published candidate that fails ends the attempt here. Guessing is only for
                    // domains that publish nothing.
                    await TryAsync(published, email, final: true, progress, cts.Token);
                    return;
                }

                // Nothing published: try the guessed servers.
                var guess = await _discovery.GuessAsync(email, progress, cts.Token);
                _found = guess.Found ?? guess.Suggestion ?? _found;
                OnPropertyChanged(nameof(IsGmail));
                OnPropertyChanged(nameof(IsYahoo));
                if (guess.Found is { } guessed
                    && await TryAsync(guessed, email, final: true, progress, cts.Token))
                    return;

                // A server that connected but refused the sign-in says more than "not found".
                if (_lastProblem is { } later)
                {
                    Fail(later);
                    return;
                }

                Fail("Couldn't find the mail server for " + domain +
                     ". Check the address, or choose Advanced setup and enter the server names from your email provider.");
            }
            catch (OperationCanceledException)
            {
                // Reached by the 60-second timeout as well as by Cancel.
                if (!_closing) // the window being closed is not an error worth saying
                    Fail("That took too long. Check your internet connection and try again, or choose Advanced setup.");
            }
            finally
            {
                // The finally runs before the using disposes cts. Clearing _cts re-enables
                // Advanced.
                _cts = null;
                AdvancedCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Tries one candidate as if the account were on it. Returns true with the next screen
    /// shown; otherwise the why is kept in <see cref="_lastProblem"/> and, when
    /// <paramref name="final"/> is set, shown in the status line.
    /// </summary>
    private async Task<bool> TryAsync(
        ServerCandidate candidate, string email, bool final, IProgress<string> progress,
        CancellationToken ct)
    {
        // Falls back to the whole address when it has no domain part.
        var domain = MailDomains.DomainOf(email) ?? email;
        _found = candidate; // the sign-in steps follow the candidate under test, including its
                            // own provider notes
        OnPropertyChanged(nameof(IsGmail));
        OnPropertyChanged(nameof(IsYahoo));
        var account = candidate.AccountFor(email, Name);
        var problem = await _verifier.VerifyAsync(account, Password, ct, progress);

        // Some providers take the bare local part as their login. When the password was
        // rejected and the candidate doesn't state its username, the local part is tried too.
        if (problem is { PasswordRejected: true } && !candidate.UsernameIsStated)
        {
            var local = MailDomains.LocalPartOf(email);
            // Skipped when the local part is empty or is already the username tried, since
            // retrying it would only repeat the same rejection.
            if (local is { Length: > 0 } && local != account.Username)
            {
                // The outgoing login follows the incoming one.
                var alternative = account with { Username = local, SmtpUsername = local };
                // If this retry fails too, its result is dropped and the first rejection is what
                // the user sees.
                if (await _verifier.VerifyAsync(alternative, Password, ct, progress) is null)
                {
                    problem = null;
                    account = alternative;
                }
            }
        }

        if (problem is null)
        {
            // Held for Finish. Back clears it, so only an account that passed verification is ever
            // saved.
            _verified = (account, candidate);
            SignedInAs = email;
            Status = null;
            StatusIsError = false;
            Step = SetupStep.Name;
            return true;
        }

        // The app-password hint is added only when a password was rejected on a candidate marked
        // OAuth-only.
        var message = candidate.OAuthOnly && problem.PasswordRejected
            ? problem.Message + " " + (candidate.ProviderName ?? domain) +
              "'s published settings only mention signing in on its web page, which this app " +
              "doesn't do. Most such providers also take an app password made in the account's " +
              "settings; try one."
            : problem.Message;
        _lastProblem = new AccountProblem(message, problem.Details);
        if (final)
            Fail(_lastProblem);
        return false;
    }

    /// <summary>The account needs a name to be saved.</summary>
    private bool CanFinish() => IsNameStep && Name.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanFinish))]
    private void Finish()
    {
        // Finish does nothing without a verified account.
        if (_verified is not (var account, var candidate))
            return;
        // SortOrder equal to the current count puts the new account last.
        account = account with { DisplayName = Name.Trim(), SortOrder = _accounts.GetAll().Count };
        _accounts.Save(account);
        _credentials.SetPassword(account.Id, Password, CredentialKind.Imap);
        // Only the domain and server endpoints are logged, not the full address.
        Log.Info($"Account set up for {MailDomains.DomainOf(account.EmailAddress)} via {candidate.Source}: " +
                 $"IMAP {account.Imap.Host}:{account.Imap.Port}, SMTP {account.Smtp.Host}:{account.Smtp.Port}");
        _saved = account;
        // A mailbox that can't hold the settings gets no sync choice: this step exists to turn
        // that on.
        if (_sync.CanOffer(account))
            Step = SetupStep.Sync;
        else
            Done();
    }

    [RelayCommand]
    private void Done()
    {
        // Does nothing before an account is saved or after a result has been raised.
        if (_finished || _saved is not { } account)
            return;
        _finished = true;
        // The sync choice counts only when the sync screen was showing. Done reached straight from
        // Finish never turns sync on.
        if (Step == SetupStep.Sync && SyncOn)
        {
            _sync.TurnOn(account);
            Log.Info("Settings sync turned on for the new account");
        }
        // The password is already in the credential store, so none is passed back.
        Finished?.Invoke(new AccountSetupResult(SetupOutcome.SignedIn, account, ""));
    }

    [RelayCommand]
    private void Back()
    {
        // _found is kept, so Advanced still starts from the last candidate.
        _verified = null;
        Step = SetupStep.SignIn;
    }

    private bool NotBusy() => _cts == null;

    /// <summary>
    /// Hands over the typed password so Advanced setup doesn't ask for it again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(NotBusy))]
    private void Advanced() =>
        Finished?.Invoke(new AccountSetupResult(SetupOutcome.Advanced, Draft(), Password));

    // The best guess for what Advanced setup should start from: the found candidate's account,
    // or one built from the address alone.
    private Account Draft()
    {
        var email = Email.Trim();
        return _found?.AccountFor(email, Name) ??
               new Account
               {
                   EmailAddress = email,
                   Username = email,
                   SmtpUsername = email,
                   DisplayName = string.IsNullOrWhiteSpace(Name) ? email : Name.Trim()
               };
    }

    // Typing an address again goes back to looking for that address's settings.
    partial void OnEmailChanged(string value) => _found = null;

    /// <summary>
    /// This is why Fail sets FailureDetails only after setting Status.
    /// </summary>
    partial void OnStatusChanged(string? value) => FailureDetails = null;
}
