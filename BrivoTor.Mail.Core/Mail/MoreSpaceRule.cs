/*  MoreSpaceRule — when "add more storage" is offered, and the request
 *  that asks for it.
 */
using System;
using System.Text;
using BrivoTor.Mail.Core.Accounts;

namespace BrivoTor.Mail.Core.Mail;

public static class MoreSpaceRule
{
    /// <summary>
    /// A long constant makes gigabytes * Gigabyte a 64-bit product. 50 GB is 53,687,091,200 bytes,
    /// past int's range.
    /// </summary>
    public const long Gigabyte = 1024L * 1024 * 1024;

    /// <summary>Most a user may ask for at once.</summary>
    public const int MaxGigabytes = 50;

    /// <summary>The row, where there is anything to sell: the provider
    /// prices storage, the server reports a storage limit, and the account
    /// is at the provider's own domain.</summary>
    public static bool Offered(Account account, ProviderDefaults provider, MailboxQuota quota) =>
        provider?.Storage is { IsValid: true } &&
        quota?.Storage is not null &&
        MailDomains.DomainOf(account.EmailAddress) == provider.EmailDomain;

    /// <summary>What would be added a month: the price per gigabyte, times the gigabytes.</summary>
    public static decimal MonthlyPrice(StoragePricing pricing, int gigabytes) =>
        pricing.PricePerGigabyte * gigabytes;

    /// <summary>What the mailbox would hold once the request is agreed.</summary>
    public static long NewStorageLimit(QuotaUse storage, int gigabytes) => storage.Limit + gigabytes * Gigabyte;

    /// <summary>The message count the grant brings with it, where one is
    /// limited at all.</summary>
    public static long? NewMessageLimit(QuotaUse? messages, StoragePricing pricing, int gigabytes) =>
        messages is null ? null : messages.Limit + gigabytes * pricing.MessagesPerGigabyte;

    // Dollars everywhere, whatever the reader's region: a support request
    // is read by somebody who will say yes or no to it.
    static readonly System.Globalization.CultureInfo Dollars =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>"$2.40"</summary>
    public static string Money(decimal amount) => amount.ToString("C2", Dollars);

    /// <summary>Bytes as gigabytes: "10 GB", "0.5 GB"</summary>
    public static string Gigabytes(long bytes) => (bytes / (double)Gigabyte).ToString("0.#", Dollars) + " GB";

    /// <summary>The request itself: a letter to the host's support address,
    /// stating what is wanted, what it costs, and where the mailbox stands
    /// now, sent from the user's own account.</summary>
    public static Draft Request(
        Account account,
        MailboxQuota quota,
        StoragePricing pricing,
        int gigabytes,
        string supportEmail,
        string productName,
        string version)
    {
        // Throws when the server reports no storage limit. Offered requires one, so a request from
        // an offered row gets past this.
        var storage = quota.Storage
            ?? throw new ArgumentException("No storage limit to add to.", nameof(quota));
        var messages = quota.Messages;
        // Null when messages are not limited, and Count then prints nothing for either line.
        var messageLimit = NewMessageLimit(messages, pricing, gigabytes);
        var body = new StringBuilder();
        // The interpolated ints are formatted invariantly; Money, Gigabytes and Count use en-US
        // themselves.
        body.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"Please add {gigabytes} GB to the mailbox for:\n\n");
        body.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"Name:     {account.DisplayName}\n");
        body.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"Address:  {account.EmailAddress}\n\n");
        body.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"Now:        {Gigabytes(storage.Limit)}{Count(messages?.Limit)}\n");
        body.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"Requested:  {Gigabytes(NewStorageLimit(storage, gigabytes))}{Count(messageLimit)} ({gigabytes} GB more)\n");
        body.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"Price:      {Money(MonthlyPrice(pricing, gigabytes))} a month ({Money(pricing.PricePerGigabyte)} per GB)\n\n");
        body.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"Sent from {productName} {version}.\n");

        return new Draft(
            AccountId: account.Id,
            To: supportEmail,
            Cc: "",
            Bcc: "",
            Subject: "More mailbox space for " + account.EmailAddress,
            Body: body.ToString(),
            IsHtml: false,
            Attachments: [],
            InReplyTo: null,
            References: null,
            From: null);
    }

    /// <summary>", 200,000 messages" where the server limits that too,
    /// and not at all where it does not.</summary>
    static string Count(long? messages) =>
        messages is { } n ? ", " + n.ToString("N0", Dollars) + " messages" : "";
}
