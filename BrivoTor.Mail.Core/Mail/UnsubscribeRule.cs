namespace BrivoTor.Mail.Core.Mail;

/// <summary>
/// Whether and how to unsubscribe, decided once so every place that offers it agrees.
///
/// Email is preferred when the message offers it and passed DMARC; otherwise the web link is used.
/// </summary>
public static class UnsubscribeRule
{
    /// <summary>
    /// Email needs both a mailto link and a DMARC pass. If DMARC fails and the message offers no
    /// web link, the result is None rather than Email.
    /// </summary>
    public static UnsubscribeAction Decide(MessageContent content) =>
        content.Unsubscribe is not { } link ? UnsubscribeAction.None
        : link.Mailto is not null && content.Authentication.DmarcPassed ? UnsubscribeAction.Email
        : link.Web is not null ? UnsubscribeAction.Web
        : UnsubscribeAction.None;

    /// <summary>The draft that asks to be unsubscribed, from the mailto link.</summary>
    public static Draft Request(string accountId, MailtoLink link) => new(
        accountId, string.Join(", ", link.To), "", "",
        string.IsNullOrWhiteSpace(link.Subject) ? "Unsubscribe" : link.Subject,
        string.IsNullOrWhiteSpace(link.Body) ? "Unsubscribe" : link.Body,
        false, [], null, null, null);
}
