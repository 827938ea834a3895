/*
 * Checks that settings written by one app instance reach a second instance sharing the same
 * mailbox. Each syncer is started on its own account id and synced once. A local change is then
 * flushed, and the other instance pulls it with a sync. The pin and the contact are removed on the
 * second instance afterwards, and that removal must reach the first.
 */
using BrivoTor.Mail.Core.Contacts;
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Imap;

namespace BrivoTor.Mail.Tests;

/// <summary>Two PCs, each its own TestApp, keeping their settings in one mailbox (test user conf1).</summary>
public sealed class SettingsSyncTests
{
    [Fact]
    public async Task A_pin_and_a_contact_reach_the_other_PC_and_so_does_their_removal()
    {
        await TestServers.ResetAsync("conf1");
        await using var work = new TestApp();
        await using var home = new TestApp();
        var (workId, homeId) = (work.AddAccount("conf1").Id, home.AddAccount("conf1").Id);
        var (workSync, homeSync) = (work.Get<SettingsSyncer>(), home.Get<SettingsSyncer>());
        workSync.Start(workId);
        await workSync.SyncNowAsync();
        homeSync.Start(homeId);
        await homeSync.SyncNowAsync();

        // A local change is what makes a pending write for the flush to send.
        work.Get<IPinStore>().SetPinned(workId, "<trip@brivotor.test>", true);
        work.Get<IContactStore>().Save(new Contact { Name = "Ann Lee", Addresses = ["ann@brivotor.test"] });
        await workSync.FlushAsync(CancellationToken.None);
        await homeSync.SyncNowAsync();

        Assert.Contains("<trip@brivotor.test>", home.Get<IPinStore>().GetPinned(homeId));
        var ann = Assert.Single(home.Get<IContactStore>().GetAll());

        home.Get<IPinStore>().SetPinned(homeId, "<trip@brivotor.test>", false);
        // The deletions are flushed from home and pulled by work, so removals travel the same way
        // additions do.
        home.Get<IContactStore>().Delete([ann.Id]);
        await homeSync.FlushAsync(CancellationToken.None);
        await workSync.SyncNowAsync();

        Assert.Empty(work.Get<IPinStore>().GetPinned(workId));
        Assert.Empty(work.Get<IContactStore>().GetAll());
    }
}
