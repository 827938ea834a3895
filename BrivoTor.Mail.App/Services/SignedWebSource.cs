using System.Security.Cryptography;
using System.Text;
using BrivoTor.Mail.Core.Updates;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Gets an update only if it's signed with the release key this build was made for.
/// <para>
/// This has to sit in front of everything else, because the package is vouched for by the feed's
/// own checksum and the checksum by the feed itself: Velopack alone would call a feed that a man
/// in the middle rewrote "consistent", and run whatever it pointed at.
/// </para>
/// <para>
/// And it has to happen before anything arrives on disk, which is why this downloads the feed
/// through <see cref="HttpClientFileDownloader"/> by itself rather than letting Velopack fetch it
/// and look afterwards: a file that fails its check has to be one that was never written.
/// </para>
/// </summary>
public sealed class SignedWebSource : IUpdateSource
{
    /// <summary>
    /// The feed is a little JSON and its signature a line of base64: neither outlives the update
    /// check around it, and a server that stops answering mid-way must not be able to hang it.
    /// Nothing is written until both are here.
    /// </summary>
    private const double FeedTimeoutMinutes = 2;

    private readonly Uri _folder;
    private readonly string _publicKeys;
    private readonly HttpClientFileDownloader _downloader = new();

    // The packages carry their own timeout.
    private readonly SimpleWebSource _packages;

    public SignedWebSource(string folderUrl, string publicKeys)
    {
        // Needs the trailing slash: without it, a relative Uri replaces the folder's last path
        // segment instead of going inside the folder.
        _folder = new Uri(folderUrl.EndsWith('/') ? folderUrl : folderUrl + "/");
        _publicKeys = publicKeys;
        _packages = new SimpleWebSource(_folder, _downloader, 30);
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel, Guid? stagingId, VelopackAsset? latestLocalRelease)
    {
        var name = $"releases.{channel}.json";
        // The feed is held in memory only. Nothing is parsed or written until the check below
        // passes.
        var feed = await _downloader.DownloadBytes(new Uri(_folder, name).ToString(), null, FeedTimeoutMinutes);
        // The signature sits beside the feed under the same name plus ".sig". If it can't be
        // decoded, the update stops before verification.
        var signature = FeedSignature.TryDecodeSignature(Encoding.UTF8.GetString(await _downloader.DownloadBytes(new Uri(_folder, name + ".sig").ToString(), null, FeedTimeoutMinutes)))
            ?? throw new InvalidOperationException("The release list's signature file isn't one. Nothing was downloaded.");

        // Checks the exact bytes that were downloaded, before anything reads them as JSON.
        if (!FeedSignature.Verify(feed, signature, _publicKeys))
        {
            throw new InvalidOperationException("The release list isn't signed with this app's release key: it was tampered with, or the key changed. Nothing was downloaded.");
        }

        // The byte order mark is stripped only after verification, so the signature covers the
        // bytes as served, including any mark.
        return VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(feed).TrimStart('\uFEFF'));
    }

    public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken)
    {
        // The package is vouched for by the digests in the verified feed.
        return _packages.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
    }
}
