using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivoTor.Mail.App.Services;
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.App.ViewModels;

/// <summary>One attachment on a message, with the commands its context menu offers.</summary>
public sealed partial class AttachmentItem : ObservableObject
{
    private readonly AttachmentFiles files;
    private readonly IAttachmentSource source;
    private readonly IReadOnlyList<Attachment> siblings;

    public AttachmentItem(AttachmentFiles files, IAttachmentSource source, Attachment attachment, IReadOnlyList<Attachment> all)
    {
        this.files = files;
        this.source = source;
        // The whole list, this attachment included, so Save All from any item saves them all.
        siblings = all;
        Attachment = attachment;
    }

    private IAttachmentSource Source => source;

    public Attachment Attachment { get; }
    public string FileName => Attachment.FileName;
    public long Size => Attachment.Size;
    public bool CanPreview => Attachment.IsImage || Attachment.IsMessage;

    [ObservableProperty] private ImageSource? thumbnail;

    /// <summary>One item per attachment, each knowing the whole list for Save All.</summary>
    public static List<AttachmentItem> For(AttachmentFiles files, IAttachmentSource source, IReadOnlyList<Attachment> attachments)
        => attachments.Select(a => new AttachmentItem(files, source, a, attachments)).ToList();

    /// <summary>The default action: preview what can be previewed, open the rest.</summary>
    [RelayCommand]
    private Task Activate() => CanPreview ? Preview() : Open();

    [RelayCommand] private Task Preview() => files.PreviewAsync(source, Attachment);
    [RelayCommand] private Task Open() => files.OpenAsync(source, Attachment);
    [RelayCommand] private Task SaveAs() => files.SaveAsAsync(source, Attachment);
    [RelayCommand] private Task SaveAll() => files.SaveAllAsync(source, siblings);
    [RelayCommand] private Task Copy() => files.CopyAsync(source, Attachment);

    /// <summary>
    /// Every picture's bytes in one read rather than one per picture, decoded off the UI
    /// thread, since a decoded bitmap is large and decoding is not free.
    /// </summary>
    public static async Task LoadThumbnailsAsync(IReadOnlyList<AttachmentItem> items, CancellationToken ct)
    {
        // Nothing bigger than this gets a thumbnail.
        const long MaxThumbnailSource = 10L * 1024 * 1024;

        // 10 MiB is 10,485,760 bytes; larger pictures keep no thumbnail.
        var pictures = items.Where(i => i.Attachment.IsImage && i.Size <= MaxThumbnailSource).ToList();
        if (pictures.Count == 0)
            return;
        // This assumes all items share one source, as For builds them, so one source reads every
        // picture.
        var source = pictures[0].Source;
        try
        {
            var images = await Task.Run(async () =>
            {
                var data = await source.ReadAsync(new List<Attachment>(pictures.Select(p => p.Attachment)), ct);
                // Results are keyed by attachment Index. A picture absent from the result gets a
                // null thumbnail, and the order is kept so images[i] matches pictures[i].
                return pictures.Select(p => data.TryGetValue(p.Attachment.Index, out var bytes)
                        ? Images.Decode(bytes, ThumbnailHeight)
                        : null)
                    .ToList();
            }, ct);
            // This runs after the await on the caller's context, so the change notifications are
            // raised there. A cancel or mail error before this point leaves every thumbnail unset,
            // never only some.
            for (var i = 0; i < pictures.Count; i++)
                pictures[i].Thumbnail = images[i];
        }
        catch (OperationCanceledException) { }
        catch (MailException) { /* a missing thumbnail is not worth a warning */ }
    }

    // Pixel height of the requested decode.
    private const int ThumbnailHeight = 96;
}
