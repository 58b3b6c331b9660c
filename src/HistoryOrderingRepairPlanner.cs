/*
 * Builds a repair plan for one history capture run from the run journal's checkpoint, its stored
 * ordering bridges, a replay and the captured pages. Checks run in a fixed order, and the first
 * unmet condition decides the returned status. Only an ambiguous ordering target goes on to load
 * reference pages. The checkpoint read at the start is held for the whole call, and every returned
 * plan first confirms that the journal still exposes that same object.
 */
using VeldeNex.Capture.Core;

namespace VeldeNex.Capture.Infrastructure;

/// <summary>历史补拍的只读定位计划；它不打开微信，也不给协议层发送任何命令。</summary>
public sealed record HistoryOrderingRepairPlan(
    string RunId,
    string MerchantAccountId,
    string ContactKey,
    HistoryOrderingRepairPlanStatus Status,
    int ExistingBridgeCount,
    HistoryOrderingRepairTarget? Target = null,
    long ReferenceFirstSequence = 0,
    int ReferencePageCount = 0);

/// <summary>在当前会话读取本地恢复包并确定后续只能怎么做。</summary>
public static class HistoryOrderingRepairPlanner
{
    /// <summary>
    /// Blank arguments, a foreign checkpoint, retired payloads, a changed checkpoint and
    /// inconsistent page evidence throw; every other stopping point comes back as a plan status.
    /// </summary>
    public static async Task<HistoryOrderingRepairPlan> PlanAsync(
        HistoryRunJournal journal,
        string merchantAccountId,
        string contactKey,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentException.ThrowIfNullOrWhiteSpace(merchantAccountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(contactKey);
        cancellationToken.ThrowIfCancellationRequested();

        // Captured once; later checks compare against this exact instance by reference, not by
        // value.
        var run = journal.Checkpoint;
        if (run.MerchantAccountId != merchantAccountId || run.Contact.ClientContactKey != contactKey)
        {
            throw new InvalidDataException("顺序补拍计划不属于当前商户或联系人。");
        }

        HistoryOcrValidationPolicy.EnsureCurrent(run);

        if (run.PayloadRetired || run.PayloadRetirementAuthorized)
        {
            throw new InvalidOperationException("原始恢复页已清理或进入清理流程，不能生成补拍计划。");
        }

        // Order matters here: a committed run reports AlreadyCommitted even if it is also
        // incremental or lacks a start boundary.
        if (run.MessagesCommitted)
        {
            return Plan(HistoryOrderingRepairPlanStatus.AlreadyCommitted);
        }

        if (run.Mode != HistoryCaptureMode.BackfillOlder)
        {
            return Plan(HistoryOrderingRepairPlanStatus.IncrementalRequiresReconciliation);
        }

        if (run.Boundary != HistoryCaptureBoundary.ReachedStart)
        {
            return Plan(HistoryOrderingRepairPlanStatus.NeedsCaptureBoundary);
        }

        // Looks one slot past the recorded bridge count; a bridge stored there means the journal
        // holds evidence the checkpoint has not counted. Once the count is at the maximum, no read
        // is attempted.
        if (run.OrderingBridgeCount < HistoryRunJournal.MaximumOrderingEvidence
            && await journal.ReadOrderingBridgeAsync(run.OrderingBridgeCount + 1, cancellationToken) is not null)
        {
            return Plan(HistoryOrderingRepairPlanStatus.NeedsBridgeRecovery);
        }

        var replay = await journal.ReplayAsync(cancellationToken);
        EnsureCurrentCheckpoint();
        // Any mismatch between the replayed and checkpointed last sequence returns NeedsOcrFrames
        // before the ordering graph is consulted.
        if (replay.LastSequence != run.LastCapturedSequence)
        {
            return Plan(HistoryOrderingRepairPlanStatus.NeedsOcrFrames);
        }

        var target = replay.GetOrderingRepairTarget();
        switch (target.Kind)
        {
            case HistoryOrderingRepairKind.None:
                return Plan(HistoryOrderingRepairPlanStatus.OrderConfirmed, target);
            case HistoryOrderingRepairKind.Ambiguous:
                // Only an ambiguous pair falls through to building reference pages; the other
                // known kinds return directly.
                break;
            case HistoryOrderingRepairKind.OriginalEvidenceChanged:
                return Plan(HistoryOrderingRepairPlanStatus.OriginalEvidenceConflict, target);
            case HistoryOrderingRepairKind.OrderingCycle:
                return Plan(HistoryOrderingRepairPlanStatus.OrderingCycle, target);
            default:
                throw new InvalidDataException("未知的顺序图状态。");
        }

        var first = target.First ?? throw new InvalidDataException("缺少歧义消息参考。");
        var second = target.Second ?? throw new InvalidDataException("缺少歧义消息参考。");
        // The two messages may come in either order; for pages 7 and 5 the range is 5 through 7,
        // so count is 3.
        var referenceFirst = Math.Min(first.PageSequence, second.PageSequence);
        var referenceLast = Math.Max(first.PageSequence, second.PageSequence);
        if (referenceFirst < 1 || referenceLast > run.LastCapturedSequence)
        {
            throw new InvalidDataException("待补拍消息没有原始捕获页，不能使用补拍页号代替。");
        }

        var count = referenceLast - referenceFirst + 1;
        // 持久化 bridge 的全局上限为 64 条。范围再大也不能缩小后继续，否则会制造错误连接证明。
        if (count > 64)
        {
            return Plan(HistoryOrderingRepairPlanStatus.ReferenceRangeTooWide, target);
        }

        var references = new List<HistoryBridgeReferencePage>((int)count);
        for (var offset = 0; offset < count; offset++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sequence = referenceFirst + offset;
            var page = await journal.ReadPageAsync(sequence, cancellationToken)
                ?? throw new InvalidDataException("补拍参考区间缺页，未缩小范围继续。");
            references.Add(new HistoryBridgeReferencePage(merchantAccountId, contactKey, sequence, page.ConfirmedMessages));
            // The budget is rechecked after each page is added, with an empty second argument, so
            // it sees the growing set and not only the final one.
            HistoryBridgePageMatcher.ValidateWorkBudget(references, [], cancellationToken);
        }

        // 参考页必须恰好包含一次两个精确身份。
        foreach (var reference in new[] { first, second })
        {
            // Range sequences are consecutive and unique, so Single finds exactly one page; a
            // message matches when its VisualHash equals the reference's OccurrenceId.
            if (references.Single(page => page.Sequence == reference.PageSequence).Messages
                .Count(message => message.VisualHash == reference.OccurrenceId) != 1)
            {
                throw new InvalidDataException("歧义消息在原始参考页缺失或重复，不能自动定位。");
            }
        }
        EnsureCurrentCheckpoint();

        return Plan(HistoryOrderingRepairPlanStatus.Ready, target, referenceFirst, (int)count);

        void EnsureCurrentCheckpoint()
        {
            cancellationToken.ThrowIfCancellationRequested();
            // 运行状态在生成计划期间不能被改写。
            if (!ReferenceEquals(run, journal.Checkpoint))
            {
                throw new InvalidOperationException("生成补拍计划期间运行状态发生变化，请重新读取。");
            }
        }

        // ExistingBridgeCount comes from the checkpoint captured at the start; sequence and pages
        // stay 0 unless the plan is Ready.
        HistoryOrderingRepairPlan Plan(
            HistoryOrderingRepairPlanStatus status,
            HistoryOrderingRepairTarget? target = null,
            long sequence = 0,
            int pages = 0)
        {
            EnsureCurrentCheckpoint();
            return new HistoryOrderingRepairPlan(
                run.RunId,
                merchantAccountId,
                contactKey,
                status,
                run.OrderingBridgeCount,
                target,
                sequence,
                pages);
        }
    }
}
