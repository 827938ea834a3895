using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrivoTor.Mail.Core.Accounts;
using BrivoTor.Mail.Core.Contacts;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// The build's own knowledge of its mail service: where its filtering is managed, its webmail, its
/// storage pricing, and any connection settings it shares with every user.
/// </summary>
/// <remarks>
/// Read from provider.json beside the executable. Without it new accounts start blank.
/// </remarks>
public sealed class Provider
{
    /// <summary>
    /// Each instance reads the file once, when it is constructed.
    /// </summary>
    public ProviderDefaults? Defaults { get; } = Load();

    public Account NewAccount()
    {
        var defaults = Defaults;
        // Only the IMAP and SMTP settings carry over into a new account.
        return defaults is null ? new Account() : new Account { Imap = defaults.Imap, Smtp = defaults.Smtp };
    }

    /// <remarks>
    /// A missing file is simply not a provider, and a malformed one is logged and ignored rather than
    /// stopping the client from opening. Addresses that aren't https and storage pricing that makes no
    /// sense are reported in the log.
    /// </remarks>
    private static ProviderDefaults? Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "provider.json");
        if (!File.Exists(path)) { return null; }
        try
        {
            // A file holding just "null" deserializes to null, which is why every check below uses
            // "?.".
            var defaults = JsonSerializer.Deserialize<ProviderDefaults>(File.ReadAllText(path), Json);
            foreach (var entry in WebmailImportRule.Rejected(defaults?.Webmail))
            {
                Log.Info($"provider.json: the webmail address {entry} isn't https and is ignored");
            }
            // A blank or whitespace-only filtering address counts as absent and isn't reported.
            if (defaults?.Filtering is { } filtering && filtering.Trim().Length > 0 && FilteringRule.SignInUrl(filtering) is null)
            {
                Log.Info($"provider.json: the filtering address {filtering} isn't https and is ignored");
            }
            if (defaults?.Storage is { } pricing && !pricing.IsValid)
            {
                Log.Info($"provider.json: the storage pricing ({pricing.PricePerGigabyte} per GB, {pricing.MessagesPerGigabyte} messages) makes no sense and is ignored");
            }
            // The problems logged above don't reject the file. The defaults are returned as they
            // were read.
            return defaults;
        }
        catch (JsonException error)
        {
            // Only JSON errors are caught here. A file that can't be read still throws.
            Log.Error("provider.json is not valid; using generic setup", error);
            return null;
        }
    }

    /// <remarks>Property names in any case, and enums by their own names.</remarks>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
