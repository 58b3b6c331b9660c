// The caller's part: set up the data location, spool a run's captured frames, recover and commit them,
// and, given the capture service's address and a refresh token, refresh the access token.
// Usage: dotnet run --project example -- FOLDER [SERVICE_URL REFRESH_TOKEN]
using System.Security.Cryptography;
using System.Text;
using VeldeNex.Capture.Core;
using VeldeNex.Capture.Infrastructure;

if (args.Length is not (1 or 3))
{
    Console.Error.WriteLine("Usage: FOLDER [SERVICE_URL REFRESH_TOKEN]");
    return 2;
}

var folder = Path.GetFullPath(args[0]);
var store = new DataStorageLocationStore(Path.Combine(folder, "config"));
var historyRoot = Path.Combine(store.EnsureDefault(Path.Combine(folder, "data")), "history");
using (store.AcquireLease())
using (var quota = new HistoryStorageQuota(historyRoot))
{
    // The client keeps its key in the system's protected store; this run's key lives only in memory.
    var key = RandomNumberGenerator.GetBytes(32);
    var runId = "example-" + Guid.NewGuid().ToString("N")[..8];
    var run = new HistoryRunCheckpoint(runId, "merchant-1", new HistoryRunContact("contact-1", "客户甲", "PRIVATE"),
        HistoryCaptureMode.Full, HistoryCaptureBoundary.InProgress, new HistoryCaptureOptions(2, 64),
        HistoryOcrValidationPolicy.CurrentVersion);
    using var journal = await HistoryRunJournal.OpenAsync(Path.Combine(historyRoot, runId), key, quota, run, CancellationToken.None);
    var spool = new AesFrameSpool(journal.DirectoryPath, key, quota);

    // The capture scrolls up from the newest messages; each frame's pixels carry its visible lines, oldest first.
    string[][] pages =
    [
        ["店员|有的，今天可以发货。", "客户甲|好的，我下单了。", "店员|收到，已安排发货。"],
        ["客户甲|你好，请问还有货吗？", "店员|有的，今天可以发货。"],
    ];
    for (var sequence = 1; sequence <= pages.Length; sequence++)
        await spool.WriteAsync(new CapturedFrame($"{runId}:history-page:{sequence}", DateTimeOffset.Now, 1, 1,
            Encoding.UTF8.GetBytes(string.Join('\n', pages[sequence - 1]))), CancellationToken.None);

    var recovered = await HistoryFrameRecovery.RecoverAsync(journal, spool,
        (_, _) => Task.CompletedTask,
        (frame, _) => Task.FromResult(Encoding.UTF8.GetString(frame.Pixels).Split('\n')),
        (frame, lines, sequence, _) => Task.FromResult(new HistoryPageCheckpoint(runId, sequence, frame.FrameId,
            frame.CapturedAt, OcrFrameCacheKey.Compute(frame.Pixels), lines.Select(line =>
            {
                var parts = line.Split('|', 2);
                return new HistoricalContextMessage(OcrFrameCacheKey.Compute(Encoding.UTF8.GetBytes(line)), parts[0], parts[1]);
            }).ToArray())),
        parallelism: 2, CancellationToken.None);
    Console.WriteLine($"recognized pages: {recovered.RecognizedPages}");

    HistoricalContextSnapshot? committed = null;
    var status = await HistoryRunRecovery.TryCommitProcessedAsync(journal,
        (snapshot, _) =>
        {
            committed = snapshot;
            return Task.FromResult(true);
        }, CancellationToken.None);
    Console.WriteLine($"commit: {status}");
    foreach (var message in committed?.Messages ?? [])
        Console.WriteLine($"{message.Sender}: {message.Text}");
}

if (args.Length == 3)
{
    using var http = new HttpClient { BaseAddress = new Uri(args[1]) };
    using var tokens = new PersistingRefreshTokenProvider(http, string.Empty, args[2],
        pair => Console.WriteLine("refresh token rotated; the client would persist the new pair here."));
    try
    {
        Console.WriteLine($"access token: {await tokens.GetAccessTokenAsync(forceRefresh: true, CancellationToken.None)}");
    }
    catch (CaptureApiException refused)
    {
        Console.WriteLine($"refresh refused: {refused.Code} {refused.Message}");
        return 1;
    }
}
return 0;
