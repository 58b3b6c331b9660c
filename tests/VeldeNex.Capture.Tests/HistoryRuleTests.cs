/*
 * Exercises the rules around a history run's storage and matching. These cover the journal's
 * refusal of gaps, overwrites and altered files, repair sources saved without pixels,
 * single-holder frame leases, contact name matching, incremental anchors and bridge page location.
 * Journal tests build a run through the HistoryRun fixture, whose frames carry their message ids
 * as pixels.
 */
using VeldeNex.Capture.Core;
using static VeldeNex.Capture.Tests.HistoryRun;

namespace VeldeNex.Capture.Tests;

public class HistoryRuleTests
{
    [Fact]
    public async Task Journal_refuses_gaps_overwrites_and_tampered_files()
    {
        // Page 1 holding a is already registered and saved.
        using var run = await OpenAsync(NewRun(), ["a"]);
        var (frame, _) = HistoryFrame(1, "a");

        // Registering 3 after 1 would skip sequence 2, and saving page 1 again would overwrite it.
        // A page 2 built on frame 1 was never registered. Each of these is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => run.Journal.RegisterCapturedAsync(3, None));
        await Assert.ThrowsAsync<InvalidDataException>(() => run.Journal.SavePageAsync(Page(frame, 1, ["b"]), None));
        await Assert.ThrowsAsync<InvalidDataException>(() => run.Journal.SavePageAsync(Page(frame, 2, ["b"]), None));

        var path = Path.Combine(run.Journal.DirectoryPath, "page-1.bin");
        var bytes = await File.ReadAllBytesAsync(path);
        // Flipping one bit of the stored page file makes the read throw instead of returning
        // altered messages.
        bytes[^1] ^= 1;
        await File.WriteAllBytesAsync(path, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => run.Journal.ReadPageAsync(1, None));
    }

    [Fact]
    public async Task A_repair_source_whose_pixels_were_not_saved_stays_pending()
    {
        // The checkpoint names repair source 1 as pending, but no pixels for it were stored, and
        // the recognizer would throw if reached.
        using var run = await OpenAsync(NewRun() with { PendingRepairSource = new HistoryPendingRepairSource(1) }, ["c", "d"], ["a", "b"]);

        var result = await Infrastructure.HistoryRepairSourceRecovery.RecoverAsync(run.Journal, Merchant, ContactKey,
            (_, _) => throw new InvalidOperationException("nothing to recognize"), 1, None);

        // Recovery leaves the source pending with SOURCE_PIXELS_NOT_SAVED and the sources count as
        // incomplete. Storing pixels for source 1 afterwards is refused as well.
        Assert.Equal("SOURCE_PIXELS_NOT_SAVED", Assert.Single(result.Pending).Reason);
        Assert.False(await run.Journal.OrderingRepairSourcesCompleteAsync(None));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            run.Journal.StoreOrderingRepairSourceAsync(1, 1, 2, Observe(1, "w1", "b").Frame, Proof, None));
    }

    [Fact]
    public async Task Spool_leases_a_frame_to_one_holder()
    {
        using var run = await OpenAsync(NewRun(boundary: HistoryCaptureBoundary.InProgress));
        var spool = run.Spool;
        var reference = await spool.WriteAsync(HistoryFrame(1, "a").Frame, None);

        // While a lease is held, a second lease of the same reference gives null. A released lease
        // can no longer be acknowledged, and once a fresh lease is acknowledged the frame cannot
        // be leased again.
        var lease = await spool.LeaseReferenceAsync(reference, None);
        Assert.NotNull(lease);
        Assert.Null(await spool.LeaseReferenceAsync(reference, None));
        await spool.ReleaseAsync(lease, None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => spool.AcknowledgeAsync(lease, None));
        await spool.AcknowledgeAsync((await spool.LeaseReferenceAsync(reference, None))!, None);
        Assert.Null(await spool.LeaseReferenceAsync(reference, None));
    }

    [Fact]
    public void Contact_names_match_after_normalisation_at_enough_confidence()
    {
        // Full-width letters and surrounding spaces are normalised away. Identical names still
        // fail just below MinimumConfidence, and different names fail even at confidence 1.
        Assert.True(WechatContactNameMatcher.IsMatch("Ａｌｉｃｅ 客户", " Alice 客户 ", 0.95));
        Assert.False(WechatContactNameMatcher.IsMatch("Alice", "Alice", WechatContactNameMatcher.MinimumConfidence - 0.01));
        Assert.False(WechatContactNameMatcher.IsMatch("Alice", "Alicia", 1));
    }

    [Fact]
    public void Incremental_anchor_must_stand_once_within_the_tail_window()
    {
        HistoricalContextMessage[] Messages(params string[] ids) => ids.Select(Message).ToArray();
        var known = Messages("x", "a", "b");

        // The known messages end in a, b. The anchor at offset 0 is confirmed, but a, b appearing
        // twice is not. c, a, b with last argument 1 is refused though the tail stands at offset
        // 1, and b, a, c never holds a then b in a row.
        Assert.True(IncrementalHistoryDeltaSelector.Select(known, Messages("a", "b", "c"), 2, 1).IsConfirmed);
        Assert.False(IncrementalHistoryDeltaSelector.Select(known, Messages("a", "b", "a", "b"), 2, 8).IsConfirmed);
        Assert.False(IncrementalHistoryDeltaSelector.Select(known, Messages("c", "a", "b"), 2, 1).IsConfirmed);
        Assert.False(IncrementalHistoryDeltaSelector.Select(known, Messages("b", "a", "c"), 2, 8).IsConfirmed);
    }

    [Fact]
    public void Bridge_matcher_refuses_foreign_pages_and_doubled_occurrences()
    {
        HistoryBridgeReferencePage Reference(string merchant) => new(merchant, ContactKey, 1, [Message("a"), Message("b")]);

        // A reference page [a, b] locates a current page with a message inserted between them,
        // reporting index 1 as unmatched. A doubled a or altered text is not located, and a
        // reference from another merchant throws. One message over MaximumCurrentMessages fails
        // the work-budget check.
        var result = HistoryBridgePageMatcher.Locate(Merchant, ContactKey, [Reference(Merchant)],
            [Message("a"), Message("new"), Message("b")], None);
        Assert.True(result.Located);
        Assert.Equal([1], result.UnmatchedIndexes);
        Assert.False(HistoryBridgePageMatcher.Locate(Merchant, ContactKey, [Reference(Merchant)], [Message("a"), Message("a")], None).Located);
        Assert.False(HistoryBridgePageMatcher.Locate(Merchant, ContactKey, [Reference(Merchant)], [Message("a") with { Text = "改" }], None).Located);
        Assert.Throws<InvalidDataException>(() => HistoryBridgePageMatcher.Locate(Merchant, ContactKey, [Reference("other")], [Message("a")], None));
        Assert.Throws<InvalidDataException>(() => HistoryBridgePageMatcher.ValidateWorkBudget([],
            Enumerable.Range(0, HistoryBridgePageMatcher.MaximumCurrentMessages + 1).Select(index => Message(index.ToString())).ToArray(), None));
    }
}
