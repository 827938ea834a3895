namespace BrivoTor.Mail.App.ViewModels;

/// <summary>
/// The composer's editing surface.
/// </summary>
public interface IHtmlEditor
{
    Task LoadAsync(string html);
    Task<string> GetHtmlAsync();
    Task<string> GetTextAsync();
    /// <summary>
    /// Value is optional, for commands that take no argument.
    /// </summary>
    Task ExecAsync(string command, string? value = null);
    Task InsertImageAsync(byte[] data, string contentType);
    /// <summary>
    /// Takes HTML, like LoadAsync.
    /// </summary>
    Task SetSignatureAsync(string html);
    /// <summary>
    /// When off, remote pictures in the document the editor renders are not fetched.
    /// </summary>
    bool AllowRemoteContent { get; set; }
    /// <summary>Raised when remote content is blocked.</summary>
    event Action? RemoteContentBlocked;
    /// <summary>
    /// Raised when the editor page could not be reached.
    /// </summary>
    event Action? RendererFailed;
}
