using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Core.Settings;
using Velopack.Locators;

namespace BrivoTor.Mail.App.Services;

// The "make this your email app?" request, its copy and its state.
public sealed partial class DefaultMailApp : ObservableObject
{
    readonly ISettingsStore _settings;
    readonly IAccountStore _accounts;

    // Build 22000 and later is Windows 11.
    readonly bool _windows11 = DefaultMailAppRule.IsWindows11(Environment.OSVersion.Version.Build);

    public DefaultMailApp(ISettingsStore settings, IAccountStore accounts)
    {
        _settings = settings;
        _accounts = accounts;
        // Velopack finds no installed version when the app runs outside its installer, and then
        // every member below stays idle and the status shows this reason.
        Unavailable = VelopackLocator.Current.CurrentlyInstalledVersion is null
            ? "Choosing the default email app comes with the installed version."
            : null;
    }

    // Why it can't, or null when it can.
    public string? Unavailable { get; }

    public bool IsAvailable => Unavailable is null;

    // Whether the app is registered with Windows as one that handles email at all.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
    public partial bool Registered { get; private set; }

    // Whether it's the one that handles email. Changes when the user chooses differently in
    // Windows' own settings, which is the only place they can.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))]
    public partial bool IsDefault { get; private set; }

    // Whether to put the request in front of the user.
    [ObservableProperty]
    public partial bool IsOffering { get; private set; }

    public string StatusText => Unavailable ?? (Registered
        ? IsDefault ? $"{Branding.ProductName} is your default email app: email links open here."
                    : "Email links open in another app."
        : $"Windows didn't let {Branding.ProductName} register as an email app.");

    // How Windows does it here, since "make it the default" is no instruction at all.
    public string HowToChoose => DefaultMailAppRule.HowToChoose(_windows11, Branding.ProductName);

    public string OfferText =>
        $"Make {Branding.ProductName} your default email app? Email links on web pages will open here.";

    public void Start()
    {
        // Registered and IsDefault stay false here, which is harmless because StatusText shows
        // Unavailable first.
        if (!IsAvailable) return;

        var path = Environment.ProcessPath;
        // Without a process path there is nothing to register, so Register isn't called and
        // Registered stays false.
        Registered = path is not null && MailClientRegistration.Register(path, Branding.ProductName,
                                                                         "Email from " + Branding.Company);
        // Runs before ShouldOffer so that alreadyDefault reflects Windows' current choice, not the
        // initial false.
        Refresh();

        IsOffering = DefaultMailAppRule.ShouldOffer(
            isWindows: true,
            registered: Registered,
            alreadyDefault: IsDefault,
            hasAccounts: _accounts.GetAll().Count > 0,
            offeredBefore: _settings.Load<DefaultMailAppSettings>(SettingKeys.DefaultMailApp).Offered);

        // Comes back whenever the user returns, including from Windows' settings screen,
        // where the decision is actually made.
        Application.Current.Activated += (_, _) => Refresh();
    }

    public void Refresh()
    {
        if (!IsAvailable) return;

        IsDefault = MailClientRegistration.IsDefault();
        // Only withdraws the offer: if the user later picks another app, IsOffering doesn't come
        // back on.
        if (IsDefault) IsOffering = false;
    }

    [RelayCommand]
    void OpenWindowsSettings()
    {
        MailClientRegistration.OpenWindowsSettings();
        // They know the choice is theirs now. Asking again would be noise.
        MarkOffered();
    }

    [RelayCommand]
    void Decline() => MarkOffered();

    void MarkOffered()
    {
        // Saved only once it's said, so that closing the dialog any other way asks again.
        var settings = _settings.Load<DefaultMailAppSettings>(SettingKeys.DefaultMailApp);
        // Writes only on the first answer, so later answers don't save again.
        if (!settings.Offered) _settings.Save(SettingKeys.DefaultMailApp, new DefaultMailAppSettings { Offered = true });
        IsOffering = false;
    }
}
