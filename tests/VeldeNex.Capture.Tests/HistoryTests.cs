/*
 * Tests a history run's recovery and repair flow end to end on the HistoryRun fixture. The flow
 * covers rebuilding pages from spooled frames, committing a run's pages as one snapshot, the
 * statuses that block a commit, and supersession. It also covers the ordering repair planner,
 * linking pages through two looks at the current view, and recovering a stored repair source after
 * a restart. As in a backfill, page 1 usually holds the newer messages c, d and page 2 the older
 * a, b.
 */
using System.Text;
using VeldeNex.Capture.Core;
using VeldeNex.Capture.Infrastructure;
using static VeldeNex.Capture.Tests.HistoryRun;

namespace VeldeNex.Capture.Tests;

public class HistoryTests
{
    private static readonly string[] Newer = ["c", "d"];
    private static readonly string[] Older = ["a", "b"];

    /// <summary>
    /// The fake recognizer splits a frame's pixels back into ids, and page 2 alone gets a review
    /// message, so exactly one page carries review evidence. restored collects the sequences handed
    /// back.
    /// </summary>
    private static Task<HistoryFrameRecoveryResult> RecoverFramesAsync(HistoryRun run, List<long> restored) =>
        HistoryFrameRecovery.RecoverAsync(run.Journal, run.Spool,
            (page, _) => { restored.Add(page.Sequence); return Task.CompletedTask; },
            (frame, _) => Task.FromResult(Encoding.UTF8.GetString(frame.Pixels).Split('\n')),
            (frame, ids, sequence, _) => Task.FromResult(Page(frame, sequence, ids, sequence == 2 ? ["review"] : null)),
            parallelism: 2, None);

    [Fact]
    public async Task Frame_recovery_saves_pages_and_keeps_review_evidence()
    {
        using var run = await OpenAsync(NewRun(boundary: HistoryCaptureBoundary.InProgress));
        // Both frames are only spooled, and neither is registered in the journal before recovery.
        await run.Spool.WriteAsync(HistoryFrame(1, Newer).Frame, None);
        await run.Spool.WriteAsync(HistoryFrame(2, Older).Frame, None);
        var restored = new List<long>();

        // The first pass saves both pages and registers captures up to sequence 2. The spool's
        // reference list empties, and only page 2's frame, the one with review evidence, is
        // retained.
        Assert.Equal(new HistoryFrameRecoveryResult(0, 2, 1, 1), await RecoverFramesAsync(run, restored));
        Assert.Equal(2, run.Journal.Checkpoint.LastCapturedSequence);
        Assert.Equal(Older, (await run.Journal.ReadPageAsync(2, None))!.ConfirmedMessages.Select(message => message.VisualHash));
        Assert.Empty(await run.Spool.ListReferencesAsync(None));
        Assert.Equal(["run-1_history-page_2.frame"], await run.Spool.ListRetainedReferencesAsync(None));

        await run.ReopenAsync();
        // After reopening there are no frames left to recover, and both saved pages go to the
        // restore callback in sequence order.
        Assert.Equal(new HistoryFrameRecoveryResult(2, 0, 0, 0), await RecoverFramesAsync(run, restored));
        Assert.Equal([1, 2], restored);

        // Sequence 3 registered with no page and no frame behind it makes recovery throw.
        await run.Journal.RegisterCapturedAsync(3, None);
        await Assert.ThrowsAsync<InvalidDataException>(() => RecoverFramesAsync(run, restored));
    }

    [Fact]
    public async Task Run_recovery_commits_overlapping_pages_once()
    {
        // Pages [c, d, e] and [a, b, c] share c, which links b to c and gives a, b, c, d, e with
        // every neighbour joined.
        using var run = await OpenAsync(NewRun(HistoryCaptureMode.Full, HistoryCaptureBoundary.Complete), ["c", "d", "e"], ["a", "b", "c"]);
        var committed = new List<HistoricalContextSnapshot>();

        Assert.Equal(HistoryRunRecoveryStatus.Committed, await run.CommitAsync(committed));
        // A second commit finds the run already committed and adds no snapshot.
        Assert.Equal(HistoryRunRecoveryStatus.AlreadyCommitted, await run.CommitAsync(committed));

        var snapshot = Assert.Single(committed);
        Assert.Equal(["a", "b", "c", "d", "e"], snapshot.Messages.Select(message => message.VisualHash));
        // The snapshot's time is Start plus one second, the capture time of page 1's frame.
        Assert.Equal((ContactKey, Start.AddSeconds(1)), (snapshot.ClientContactKey, snapshot.CapturedAt));
    }

    [Theory]
    [InlineData("disjoint", HistoryRunRecoveryStatus.NeedsOrderingEvidence)]
    [InlineData("changed text", HistoryRunRecoveryStatus.NeedsOriginalEvidenceReview)]
    [InlineData("old ocr", HistoryRunRecoveryStatus.NeedsCurrentOcrValidation)]
    [InlineData("anchor missing", HistoryRunRecoveryStatus.NeedsIncrementalAnchor)]
    [InlineData("anchor found", HistoryRunRecoveryStatus.Committed)]
    public async Task Run_recovery_reports_what_blocks_a_commit(string situation, HistoryRunRecoveryStatus expected)
    {
        var initial = NewRun(HistoryCaptureMode.Full, HistoryCaptureBoundary.Complete);
        // Each case changes one thing. The options are altered text for a on a third page, an OCR
        // validation version one behind current, or an incremental run whose known messages do or
        // do not end in a, b, the tail the options' 2 would cover.
        initial = situation switch
        {
            "old ocr" => initial with { OcrValidationVersion = HistoryOcrValidationPolicy.CurrentVersion - 1 },
            "anchor missing" => initial with { Mode = HistoryCaptureMode.Incremental, KnownMessages = [Message("x"), Message("y")] },
            "anchor found" => initial with { Mode = HistoryCaptureMode.Incremental, KnownMessages = [Message("x"), Message("a"), Message("b")] },
            _ => initial
        };
        // The pages [b, c] and [a, b] share b and so link. The disjoint pages [c, d] and [a, b]
        // leave the order ambiguous.
        using var run = await OpenAsync(initial, situation == "disjoint" ? Newer : ["b", "c"], ["a", "b"]);
        if (situation == "changed text")
        {
            await run.Journal.RegisterCapturedAsync(3, None);
            var frame = HistoryFrame(3, "a").Frame;
            // Page 3 reuses hash a with different text, so one occurrence now carries changed
            // evidence.
            await run.Journal.SavePageAsync(Page(frame, 3, ["a"]) with { ConfirmedMessages = [Message("a") with { Text = "改过" }] }, None);
        }

        Assert.Equal(expected, await run.CommitAsync([]));
    }

    [Fact]
    public void A_run_is_superseded_only_by_a_committed_full_capture_of_its_contact()
    {
        // Only a finalized, committed full capture of the same merchant and contact supersedes the
        // run. Each false case drops one of these conditions.
        var run = NewRun() with { SupersededByRunId = "run-2" };
        var full = NewRun(HistoryCaptureMode.Full, HistoryCaptureBoundary.Complete) with
        {
            RunId = "run-2", Finalized = true, MessagesCommitted = true
        };

        Assert.True(HistoryRunRecovery.IsSuperseded(run, [full]));
        Assert.False(HistoryRunRecovery.IsSuperseded(run, [full with { MessagesCommitted = false }]));
        Assert.False(HistoryRunRecovery.IsSuperseded(run, [full with { Mode = HistoryCaptureMode.BackfillOlder }]));
        Assert.False(HistoryRunRecovery.IsSuperseded(run, [full with { MerchantAccountId = "other" }]));
    }

    [Fact]
    public async Task Planner_targets_the_gap_between_two_backfill_pages()
    {
        using var run = await OpenAsync(NewRun(), Newer, Older);

        // Nothing links page 2's b to page 1's c, so the plan targets that gap and spans both
        // pages, starting at page 1.
        var plan = await HistoryOrderingRepairPlanner.PlanAsync(run.Journal, Merchant, ContactKey, None);

        Assert.Equal(HistoryOrderingRepairPlanStatus.Ready, plan.Status);
        Assert.Equal(new HistoryOrderingRepairTarget(HistoryOrderingRepairKind.Ambiguous, new(2, "b"), new(1, "c")), plan.Target);
        Assert.Equal((1, 2), (plan.ReferenceFirstSequence, plan.ReferencePageCount));
    }

    [Fact]
    public async Task Planner_reports_a_cycle_and_a_missing_boundary()
    {
        // The pages [a, b] and [b, a] make edges both ways, which is a cycle. The run still in
        // progress below has no capture boundary to plan against.
        using (var cycle = await OpenAsync(NewRun(), ["a", "b"], ["b", "a"]))
            Assert.Equal(HistoryOrderingRepairPlanStatus.OrderingCycle,
                (await HistoryOrderingRepairPlanner.PlanAsync(cycle.Journal, Merchant, ContactKey, None)).Status);
        using var open = await OpenAsync(NewRun(boundary: HistoryCaptureBoundary.InProgress), Newer, Older);
        Assert.Equal(HistoryOrderingRepairPlanStatus.NeedsCaptureBoundary,
            (await HistoryOrderingRepairPlanner.PlanAsync(open.Journal, Merchant, ContactKey, None)).Status);
    }

    private static Task<HistoryCurrentViewRepairResult> RepairAsync(HistoryRun run, params HistoryRepairLiveObservation[] looks)
    {
        // Each look request dequeues the next observation, so supplying fewer looks than the
        // repair asks for makes Queue.Dequeue throw.
        var next = new Queue<HistoryRepairLiveObservation>(looks);
        return HistoryCurrentViewRepair.TryAsync(run.Journal, Merchant, ContactKey, _ => Task.FromResult(next.Dequeue()), None);
    }

    [Fact]
    public async Task Current_view_links_the_pages_and_the_run_commits()
    {
        using var run = await OpenAsync(NewRun(), Newer, Older);

        // Two looks at window w1 showing b then c link page 2's b to page 1's c. One link is
        // recorded, the plan becomes OrderConfirmed, and the commit gives a, b, c, d.
        Assert.Equal(new HistoryCurrentViewRepairResult(1, "LINKED_CURRENT_VIEW"),
            await RepairAsync(run, Observe(1, "w1", "b", "c"), Observe(2, "w1", "b", "c")));

        Assert.Equal(HistoryOrderingRepairPlanStatus.OrderConfirmed,
            (await HistoryOrderingRepairPlanner.PlanAsync(run.Journal, Merchant, ContactKey, None)).Status);
        var committed = new List<HistoricalContextSnapshot>();
        Assert.Equal(HistoryRunRecoveryStatus.Committed, await run.CommitAsync(committed));
        Assert.Equal(["a", "b", "c", "d"], committed[0].Messages.Select(message => message.VisualHash));
    }

    [Fact]
    public async Task Current_view_links_nothing_when_the_window_or_the_view_is_unproven()
    {
        using var run = await OpenAsync(NewRun(), Newer, Older);

        // A second look from window w2 is refused, and a view holding a message that neither page
        // has needs reconciling. Neither attempt stores a repair source or a bridge.
        Assert.Equal(new HistoryCurrentViewRepairResult(0, "WINDOW_CHANGED"),
            await RepairAsync(run, Observe(1, "w1", "b", "c"), Observe(2, "w2", "b", "c")));
        Assert.Equal(new HistoryCurrentViewRepairResult(0, "NEEDS_NEW_MESSAGE_RECONCILIATION"),
            await RepairAsync(run, Observe(1, "w1", "b", "c", "new"), Observe(2, "w1", "b", "c", "new")));
        Assert.Equal((0, 0), (run.Journal.Checkpoint.OrderingRepairSourceCount, run.Journal.Checkpoint.OrderingBridgeCount));
    }

    [Theory]
    [InlineData(ContactName, 1, null)]
    [InlineData("客户乙", 0, "IDENTITY_UNCERTAIN")]
    public async Task Repair_source_recovery_links_a_stored_source_after_restart(string seenName, int linked, string? pending)
    {
        using var run = await OpenAsync(NewRun(), Newer, Older);
        var look = Observe(1, "w1", "b", "c");
        // A look showing b, c is stored as a repair source, and the journal is reopened as after a
        // restart.
        await run.Journal.StoreOrderingRepairSourceAsync(1, 1, 2, look.Frame, Proof, None);
        await run.ReopenAsync();

        // The recognizer reports the seen contact name. The run's own name links the source and
        // completes the sources, while another name leaves it pending as IDENTITY_UNCERTAIN.
        var result = await HistoryRepairSourceRecovery.RecoverAsync(run.Journal, Merchant, ContactKey,
            (source, _) => Task.FromResult<HistoryRepairRecognition?>(Recognition(source.Frame, ["b", "c"], seenName)), 1, None);

        Assert.Equal((1, linked), (result.RecognizedSources, result.LinkedSources));
        Assert.Equal(pending, result.Pending.SingleOrDefault()?.Reason);
        Assert.Equal(pending is null, await run.Journal.OrderingRepairSourcesCompleteAsync(None));
    }
}
