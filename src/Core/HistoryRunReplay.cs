/*
 * Orders a history run's confirmed messages from its saved pages and any bridges into one
 * oldest-first sequence, and records whether that order is proven. The constructor computes the
 * order and a repair target once. The properties read the target's kind, and AssembleConfirmed
 * hands out the order only for the same run and only when the kind is None. Messages are keyed by
 * VisualHash: each consecutive pair in a page or bridge adds an edge, and a topological sort over
 * those edges gives the order.
 */
namespace VeldeNex.Capture.Core;

/// <summary>
/// The contiguous pages and registered bridges of a run, ordered: each lists its messages oldest first,
/// so consecutive messages give an edge between their occurrences.
/// </summary>
public sealed class HistoryRunReplay
{
    private readonly string _runId;
    private readonly HistoryOrderingRepairTarget _target;
    private readonly IReadOnlyList<HistoricalContextMessage> _order;

    internal HistoryRunReplay(
        string runId,
        IReadOnlyList<HistoryPageCheckpoint> pages,
        IReadOnlyList<HistoryOrderingBridgeCheckpoint> bridges)
    {
        _runId = runId;
        // Taken from the count of pages, so it equals the last sequence only when the pages run
        // from 1 without a gap.
        LastSequence = pages.Count;
        // A bridge is no page: an occurrence first seen on one counts as seen on page 0.
        (_target, _order) = Order(
            pages.Select(page => (page.Sequence, page.ConfirmedMessages))
                .Concat(bridges.Select(bridge => (0L, bridge.Messages))));
    }

    /// <summary>The last page of the contiguous prefix.</summary>
    public long LastSequence { get; }
    public bool HasEvidenceConflict => _target.Kind == HistoryOrderingRepairKind.OriginalEvidenceChanged;
    public bool IsOrderConfirmed => _target.Kind == HistoryOrderingRepairKind.None;

    public HistoryOrderingRepairTarget GetOrderingRepairTarget() => _target;

    public IReadOnlyList<HistoricalContextMessage> AssembleConfirmed(HistoryRunCheckpoint run)
    {
        ArgumentNullException.ThrowIfNull(run);
        if (run.RunId != _runId)
            throw new InvalidDataException("回放不属于该运行，未拼接消息。");
        if (!IsOrderConfirmed)
            throw new InvalidOperationException("消息顺序尚未确认，不能拼接。");
        return _order;
    }

    private static (HistoryOrderingRepairTarget, IReadOnlyList<HistoricalContextMessage>) Order(
        IEnumerable<(long Page, IReadOnlyList<HistoricalContextMessage> Messages)> sightings)
    {
        // Keyed by VisualHash, this holds the first message seen for a hash, the page it was first
        // seen on, and Rank, its position in first-seen order, which breaks ties in the sort.
        var seen = new Dictionary<string, (HistoricalContextMessage Message, long Page, int Rank)>(StringComparer.Ordinal);
        var successors = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        HistoryOrderingOccurrence Occurrence(string id) => new(seen[id].Page, id);
        HashSet<string> Successors(string id) =>
            successors.TryGetValue(id, out var next) ? next : successors[id] = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (page, messages) in sightings)
        {
            HistoricalContextMessage? previous = null;
            foreach (var message in messages)
            {
                // A hash seen again must carry an equal message. If it does not, ordering stops at
                // once with both occurrences and an empty order.
                if (!seen.TryGetValue(message.VisualHash, out var first))
                    seen[message.VisualHash] = (message, page, seen.Count);
                else if (first.Message != message)
                    return (new(HistoryOrderingRepairKind.OriginalEvidenceChanged,
                        Occurrence(message.VisualHash), new(page, message.VisualHash)), []);
                // Edges only join neighbours within one sighting. A hash repeated back to back on
                // a page gives itself as its own successor, which later shows up as a cycle.
                if (previous is not null)
                    Successors(previous.VisualHash).Add(message.VisualHash);
                previous = message;
            }
        }

        // Ties go to the occurrence first seen on the later page (older in a backfill), then first seen.
        var incoming = seen.Keys.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        foreach (var target in successors.Values.SelectMany(next => next))
            incoming[target]++;
        // This is Kahn's sort. PriorityQueue dequeues the smallest tuple, so -Page puts higher
        // page numbers first, then lower Rank. Example: pages 1 [c, d] and 2 [a, b] make c(-1,0)
        // and a(-2,2) ready. a goes first, then b is enqueued at (-2,3) and beats c, so the order
        // is a, b, c, d.
        var ready = new PriorityQueue<string, (long, int)>();
        void Enqueue(string id) => ready.Enqueue(id, (-seen[id].Page, seen[id].Rank));
        foreach (var id in incoming.Where(item => item.Value == 0).Select(item => item.Key))
            Enqueue(id);
        var order = new List<string>(seen.Count);
        while (ready.TryDequeue(out var id, out _))
        {
            order.Add(id);
            foreach (var next in Successors(id))
                if (--incoming[next] == 0)
                    Enqueue(next);
        }

        // Hashes still holding incoming edges lie on a cycle, such as [a, b] on one page and [b,
        // a] on another, so no order is returned.
        if (order.Count != seen.Count)
            return (new(HistoryOrderingRepairKind.OrderingCycle), []);
        var messagesInOrder = order.Select(id => seen[id].Message).ToArray();
        // The sort can place neighbours that no sighting linked. In the example above b is
        // followed by c with no edge from b to c, so the target is Ambiguous between (2, b) and
        // (1, c), and the tentative order is still returned.
        for (var index = 0; index + 1 < order.Count; index++)
        {
            if (!Successors(order[index]).Contains(order[index + 1]))
                return (new(HistoryOrderingRepairKind.Ambiguous, Occurrence(order[index]), Occurrence(order[index + 1])),
                    messagesInOrder);
        }
        return (new(HistoryOrderingRepairKind.None), messagesInOrder);
    }
}
