using System.Diagnostics;
using System.IO;
using System.Windows;
using BrivoTor.Mail.App.ViewModels;
using BrivoTor.Mail.App.Views;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Imap;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Moves an attachment's bytes to the user's disk — that's all an attachment is for, the message body
/// shows a chip for it and stops. It doesn't depend on IMAP: a source hands over the part's raw bytes
/// (<c>IAttachmentSource.SaveAsync</c>) and this writes them to a file. Opening through the default
/// program needs a real path on disk.
/// </summary>
public sealed class AttachmentFiles
{
    public AttachmentFiles(Func<Views.HeadersWindow> headers) => _headers = headers;

    public Task OpenAsync(IAttachmentSource source, Attachment attachment)
        => OpenAsync(attachment.FileName, Save(source, attachment));

    public Task OpenAsync(string fileName, byte[] data) => OpenAsync(fileName, file => file.WriteAsync(data).AsTask());

    private const int NoProgram = 1155;
    private const int Cancelled = 1223;

    private async Task OpenAsync(string fileName, Func<Stream, Task> write)
    {
        // The cleaned name is used everywhere below: in the warning text, the temp path and the
        // error messages.
        var name = AttachmentNames.Safe(fileName);
        // Only OK goes on. Any other answer returns before anything is written, so a refused file
        // never reaches the disk.
        if (AttachmentNames.IsRisky(name)
            && Dialogs.Show($"\"{name}\" is a kind of file that can run programs and harm your computer. "
                + "Only open it if you trust the sender and expected it.\n\nOpen it anyway?",
                "Open attachment", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.None)
            != MessageBoxResult.OK)
            return;
        var path = await WriteTempAsync(name, write);
        // Null means the write failed and the user has already been told.
        if (path is null) return;
        try
        {
            // UseShellExecute hands the path to the shell, which picks the default program for the
            // file type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == Cancelled)
        {
            // They chose Cancel in Windows's own "what do you want to do with this?" dialog.
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // 1155 is the shell's own answer to "no program can open this" and is worth telling apart.
            Log.Warn($"Windows couldn't open an attachment (error {ex.NativeErrorCode})");
            Dialogs.Show(ex.NativeErrorCode == NoProgram
                ? $"Windows has no program to open \"{name}\". Save it instead."
                : $"Windows couldn't open \"{name}\". Save it and open it from there.",
                "Open attachment", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private readonly Func<Views.HeadersWindow> _headers;

    /// <summary>What an image, a message, or anything else renders.</summary>
    public async Task PreviewAsync(IAttachmentSource source, Attachment attachment)
    {
        byte[] data;
        // Only MailException is handled here. Any other failure propagates to the caller.
        try { data = (await source.ReadAsync([attachment]))[attachment.Index]; }
        catch (MailException ex)
        {
            Dialogs.Show($"Couldn't open \"{attachment.FileName}\". {ex.Message}", "Attachment",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (attachment.IsMessage)
        {
            try
            {
                // A FormatException means the bytes don't parse as a message. The attachment is
                // then opened in the default program instead, fetched again through the source
                // rather than reused from data.
                var attached = await AttachedMessage.ReadAsync(data);
                new AttachedMessageWindow(new AttachedMessageViewModel(attached, this, _headers)).Show();
                return;
            }
            catch (FormatException) { }
            await OpenAsync(source, attachment);
            return;
        }
        // BitmapImage decodes only when the control lays it out, which is after this method has already
        // opened the window at its default size. Decoding here hands the window a working Image.
        var image = await Task.Run(() => Images.Decode(data));
        if (image is not null)
        {
            new ImagePreviewWindow(attachment.FileName, image,
                saveAs: () => SaveAsAsync(source, attachment), open: () => OpenAsync(source, attachment)).Show();
            return;
        }
        // A type nothing here renders goes to the default program.
        await OpenAsync(source, attachment);
    }

    public async Task SaveAllAsync(IAttachmentSource source, IReadOnlyList<Attachment> attachments)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Save all attachments to" };
        if (dialog.ShowDialog() != true) return;
        // Case-insensitive to match Windows file names. Two "report.pdf" attachments are saved as
        // "report.pdf" and "report (2).pdf".
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var attachment in attachments)
        {
            var path = UniquePath(dialog.FolderName, AttachmentNames.Safe(attachment.FileName), taken);
            taken.Add(path);
            // Stops at the first failure. Files already written stay in the folder.
            if (!await WriteAsync(source, attachment, path)) return;
        }
    }

    public async Task CopyAsync(IAttachmentSource source, Attachment attachment)
    {
        var path = await WriteTempAsync(AttachmentNames.Safe(attachment.FileName), Save(source, attachment));
        if (path is not null) System.Windows.Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { path });
    }

    /// <summary>A random folder each, so another attachment can't overwrite it while a program reads it.</summary>
    private static async Task<string?> WriteTempAsync(string safeName, Func<Stream, Task> write)
    {
        var path = Path.Combine(AppPaths.OpenedAttachments, Guid.NewGuid().ToString("N"), safeName);
        if (!await WriteAsync(path, safeName, write)) return null;
        // Best-effort. A file that can't be made read-only is still opened. CleanUpOpened clears
        // the attribute again before deleting.
        try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return path;
    }

    /// <summary>Numbers the name, from (2) up, until it is free both on disk and among the names already
    /// picked.</summary>
    private static string UniquePath(string folder, string name, HashSet<string> taken)
    {
        var path = Path.Combine(folder, name);
        var number = 2;
        // Each candidate is built from the original name, so "a.txt" goes to "a (2).txt", then "a
        // (3).txt", never "a (2) (3).txt".
        while (File.Exists(path) || taken.Contains(path))
        {
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({number}){Path.GetExtension(name)}");
            number++;
        }
        return path;
    }

    public async Task SaveAsAsync(IAttachmentSource source, Attachment attachment)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = AttachmentNames.Safe(attachment.FileName) };
        if (dialog.ShowDialog() == true)
            await WriteAsync(source, attachment, dialog.FileName);
    }

    /// <summary>A picture from a message's content, named by its content type. Always asks where.</summary>
    public static async Task SavePictureAsync(string contentType, byte[] data)
    {
        var name = Pictures.FileName(contentType);
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = AttachmentNames.Safe(name) };
        // With an active window the dialog is owned by it, so it stays in front of that window.
        if (Dialogs.ActiveWindow() is { } owner ? dialog.ShowDialog(owner) != true : dialog.ShowDialog() != true) return;
        await WriteAsync(dialog.FileName, name, file => file.WriteAsync(data).AsTask());
    }

    /// <summary>No cookies: this fetches the picture from the address the sender's HTML referred to and
    /// nothing else, within 30 seconds and 50 MB.</summary>
    private static readonly HttpClient Downloads = new(new System.Net.Http.SocketsHttpHandler { UseCookies = false })
    { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 50L * 1024 * 1024 };

    public static async Task SavePictureAsync(Uri remote)
    {
        string contentType;
        byte[] data;
        try
        {
            using var response = await Downloads.GetAsync(remote);
            response.EnsureSuccessStatusCode();
            // A response without a Content-Type passes an empty string to Pictures.FileName.
            contentType = response.Content.Headers.ContentType?.MediaType ?? "";
            data = await response.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            Dialogs.Show($"Couldn't get the picture. {ex.Message}", "Save picture",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        await SavePictureAsync(contentType, data);
    }

    /// <summary>
    /// Removes this session's attachment copies. They're kept while the app runs because the programs they
    /// were opened in may not have finished reading them, which means no cleanup can ever be assumed safe
    /// — the next launch is the only time nothing still has a copy open.
    /// </summary>
    public static void CleanUpOpened()
    {
        if (!Directory.Exists(AppPaths.OpenedAttachments)) return;
        foreach (var folder in Directory.EnumerateDirectories(AppPaths.OpenedAttachments))
        {
            try
            {
                // Clearing the attributes first matters because Directory.Delete fails on
                // read-only files, and WriteTempAsync marks them read-only.
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                    File.SetAttributes(file, FileAttributes.Normal);
                // A failure skips only this folder. A copy still in use stays until a later
                // launch.
                Directory.Delete(folder, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Takes its bytes from a source, so an attachment talks one language whatever transport
    /// holds it — and adding one means writing a class, not changing this.</summary>
    private static Task<bool> WriteAsync(IAttachmentSource source, Attachment attachment, string path)
        => WriteAsync(path, attachment.FileName, Save(source, attachment));

    private static Func<Stream, Task> Save(IAttachmentSource source, Attachment attachment)
        => file => source.SaveAsync(attachment, file);

    private static async Task<bool> WriteAsync(string path, string name, Func<Stream, Task> write)
    {
        try
        {
            await SafeWrite.ToAsync(path, write);
            // Every save and every temp copy passes through here, so an opened attachment is
            // marked before the shell sees it. It is marked only after a complete write.
            MarkAsDownloaded(path);
            return true;
        }
        catch (Exception ex) when (ex is MailException or IOException or UnauthorizedAccessException)
        {
            Dialogs.Show($"Couldn't save \"{name}\". {ex.Message}", "Save",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>The Mark of the Web: tells Windows the file came off the internet (ZoneId=3), so SmartScreen
    /// checks it when it is opened. Best-effort: a volume that won't take the stream is no reason to fail
    /// the save.</summary>
    private static void MarkAsDownloaded(string path)
    {
        // This writes the alternate data stream. A volume without stream support throws
        // IOException, which is ignored.
        try { File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n"); }
        catch (IOException) { }
    }
}
