namespace BrivoTor.Mail.Core.Contacts;

public static class ContactSources
{
    /// <summary>What a source IS CALLED in a sentence: "nothing could be read from a file".</summary>
    public static string Label(string source) => source switch
    {
        Squirrelmail => "SquirrelMail",
        Roundcube    => "Roundcube",
        File         => "a file",
        Outlook      => "Outlook",
        _            => source,
    };

    /// <summary>
    /// Label matches these exact lowercase keys. Any other source string is shown as given.
    /// </summary>
    public const string Squirrelmail = "squirrelmail";
    public const string Roundcube    = "roundcube";
    public const string File         = "file";
    public const string Outlook      = "outlook";
}
