/*
 * Tests pure sync helpers. SyncPlan compares cached flags with a server's UIDs and flags and also
 * sizes batches. InboxGate waits for every account's inbox, and InFlight lets callers of one key
 * share a single running task.
 */
using BrivoTor.Mail.Core.Mail;
using BrivoTor.Mail.Imap;

namespace BrivoTor.Mail.Tests;

public class SyncRulesTests
{
    [Fact]
    public void The_plan_removes_the_gone_updates_changed_flags_and_adds_the_new_leaving_pending_ones_alone()
    {
        // UID 1 is cached but gone from the server, so it is removed. UID 2 became Seen and is a
        // flag change. UID 3 changed but is pending, so it is left alone, and UID 4 is unchanged.
        // UIDs 5 to 7 are new, but 6 is pending, so 7 and then 5 are added, highest first. A
        // server that matches the cache gives an empty plan.
        var cached = new Dictionary<uint, MessageFlags> { [1] = MessageFlags.Seen, [2] = MessageFlags.None, [3] = MessageFlags.None, [4] = MessageFlags.Seen };
        var plan = SyncPlan.Compute(cached, [2, 3, 4, 5, 6, 7],
            [(2, MessageFlags.Seen), (3, MessageFlags.Flagged), (4, MessageFlags.Seen), (5, MessageFlags.Seen)],
            new HashSet<uint> { 3, 6 });

        Assert.Equal([1u], plan.Removed);
        Assert.Equal([(2u, MessageFlags.Seen)], plan.FlagChanges);
        Assert.Equal([7u, 5u], plan.Added);
        Assert.True(SyncPlan.Compute(cached, [1, 2, 3, 4], [(1, MessageFlags.Seen)], new HashSet<uint>()).IsEmpty);
    }

    [Fact]
    public void Batches_ramp_up_to_their_ceiling_and_cover_the_count_exactly()
    {
        Assert.Empty(SyncPlan.BatchSizes(0));
        Assert.Equal([30], SyncPlan.BatchSizes(30));
        // Batches start at 50 and double up to a ceiling of 200, and the last batch is the
        // remainder: 50+100+200+200+70 = 620. A count at or below the first size is a single
        // batch.
        Assert.Equal([50, 100, 200, 200, 70], SyncPlan.BatchSizes(620));
    }

    [Fact]
    public async Task The_inbox_gate_opens_when_every_account_arrived_or_the_wait_ran_out()
    {
        // The gate opens on the second of two arrivals. With zero accounts it is open at once.
        // With a 50 ms wait, Open completes on its own well inside the five-second bound.
        var gate = new InboxGate(2, TimeSpan.FromMinutes(5));
        gate.Arrive();
        Assert.False(gate.IsOpen);
        gate.Arrive();
        Assert.True(gate.IsOpen);

        Assert.True(new InboxGate(0).IsOpen);
        await new InboxGate(1, TimeSpan.FromMilliseconds(50)).Open.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Callers_of_one_key_share_one_start_and_a_failure_is_not_remembered()
    {
        var inFlight = new InFlight<int, string>();
        var release = new TaskCompletionSource<string>();
        var starts = 0;
        // Counts how many times the shared work starts. Every start returns the same pending
        // release task.
        Task<string> Start(CancellationToken _) { starts++; return release.Task; }

        var first = inFlight.GetAsync(1, Start, default);
        var second = inFlight.GetAsync(1, Start, default);
        using var gaveUp = new CancellationTokenSource();
        // A caller that cancels its own token fails alone and leaves the shared start running. The
        // other two callers then get "body" from one start.
        var third = inFlight.GetAsync(1, Start, gaveUp.Token);
        gaveUp.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => third);
        release.SetResult("body");
        Assert.Equal(["body", "body"], await Task.WhenAll(first, second));
        Assert.Equal(1, starts);

        // A failed start is not cached, so the next call for the key starts again and succeeds.
        await Assert.ThrowsAsync<InvalidOperationException>(() => inFlight.GetAsync(2, _ => throw new InvalidOperationException(), default));
        Assert.Equal("again", await inFlight.GetAsync(2, _ => Task.FromResult("again"), default));
    }

    [Fact]
    public async Task A_waiter_whose_shared_start_was_cancelled_by_its_owner_runs_its_own()
    {
        var inFlight = new InFlight<int, string>();
        using var owner = new CancellationTokenSource();
        // The first caller owns the start and passes its token to it. When the owner cancels, the
        // waiting second caller runs its own start instead of taking on the cancellation.
        var first = inFlight.GetAsync(1, ct => Task.Delay(Timeout.Infinite, ct).ContinueWith(_ => "never", ct), owner.Token);
        var second = inFlight.GetAsync(1, _ => Task.FromResult("own"), default);
        owner.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        Assert.Equal("own", await second);
    }
}
