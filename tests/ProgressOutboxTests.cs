/*
 * Checks that ProgressOutbox delivers counted and live progress on a pool thread, pauses the
 * stream room while queued live bytes exceed the limit, and honours Start's resume and new-file
 * cases.
 */
using System.Collections.Concurrent;
using Xunit;

namespace Downloader;

/// <summary>
/// Each test builds its outbox over a recording observer that signals _entered and then blocks on
/// _gate. A test can therefore hold one delivery inside the observer while it writes more blocks.
/// WaitIdle polls IsIdle before assertions read the recorded reports, because delivery runs on
/// another thread.
/// </summary>
public sealed class ProgressOutboxTests
{
    /// <summary>
    /// The data is copied with ToArray, so the recorded bytes stay fixed even if the buffer handed
    /// to the observer is later reused.
    /// </summary>
    private readonly ConcurrentQueue<(long Progressed, long Total, byte[] Data, bool OnPool)> _reports = new();
    private readonly ManualResetEventSlim _entered = new();
    /// <summary>
    /// The gate starts set, so deliveries pass straight through unless a test resets it to hold the
    /// observer.
    /// </summary>
    private readonly ManualResetEventSlim _gate = new(true);

    /// <summary>
    /// The second delegate returns hasHandler; passing false models an outbox with no subscriber.
    /// </summary>
    private ProgressOutbox NewOutbox(bool hasHandler = true) => new ProgressOutbox((progressed, total, data) =>
    {
        _reports.Enqueue((progressed, total, data.ToArray(), Thread.CurrentThread.IsThreadPoolThread));
        _entered.Set();
        _gate.Wait();
    }, () => hasHandler);

    /// <summary>
    /// The test fails after five seconds instead of hanging if the outbox never becomes idle.
    /// </summary>
    private static void WaitIdle(ProgressOutbox outbox) => Assert.True(SpinWait.SpinUntil(() => outbox.IsIdle, 5000));

    [Fact]
    public void CountedReportsAddUpOnPoolThreadAndSkipBytesOfResumedFile()
    {
        var outbox = NewOutbox();
        // The outbox starts at 100 bytes for a file that is not new. The 50 writes of 10 bytes
        // must report 500 progressed, and the last total must be 600.
        outbox.Start(100, liveStreaming: false, liveLimit: 0, newFile: false);
        for (int i = 0; i < 50; i++)
            outbox.OnWritten(10, default);
        WaitIdle(outbox);

        Assert.Equal(500, _reports.Sum(r => r.Progressed));
        Assert.Equal(600, _reports.Last().Total);
        Assert.All(_reports, r => Assert.True(r.OnPool));
    }

    [Fact]
    public void WithoutHandlerNothingIsRaisedAndOutboxIsIdle()
    {
        var outbox = NewOutbox(hasHandler: false);
        // With no handler the write still adds to Written but nothing is queued, so IsIdle holds
        // at once without waiting.
        outbox.Start(0, liveStreaming: true, liveLimit: 0, newFile: true);
        outbox.OnWritten(10, new byte[10]);

        Assert.True(outbox.IsIdle);
        Assert.Empty(_reports);
        Assert.Equal(10, outbox.Written);
    }

    [Fact]
    public void LiveBlocksArriveOnceInOrderWithDataAndRunningTotal()
    {
        var outbox = NewOutbox();
        outbox.Start(0, liveStreaming: true, liveLimit: 0, newFile: true);
        for (byte i = 1; i <= 20; i++)
            outbox.OnWritten(i, Enumerable.Repeat(i, i).ToArray());
        WaitIdle(outbox);

        var reports = _reports.ToArray();
        Assert.Equal(20, reports.Length);
        long total = 0;
        for (byte i = 1; i <= 20; i++)
        {
            total += i;
            Assert.Equal((i, total), (reports[i - 1].Progressed, reports[i - 1].Total));
            Assert.Equal(Enumerable.Repeat(i, i), reports[i - 1].Data);
        }
    }

    // The observer holds the first block, so the next two stay queued: 16 bytes over a limit of 10.
    private ProgressOutbox StartWithTwoBlocksOverLimit()
    {
        var outbox = NewOutbox();
        _gate.Reset();
        outbox.Start(0, liveStreaming: true, liveLimit: 10, newFile: true);
        outbox.OnWritten(8, new byte[8]);
        // Waiting on _entered makes sure the first block has left the queue before the next two
        // are written, so only those two count against the limit.
        Assert.True(_entered.Wait(5000));
        outbox.OnWritten(8, new byte[8]);
        outbox.OnWritten(8, new byte[8]);
        return outbox;
    }

    [Fact]
    public async Task StreamRoomPausesOverLimitUntilDrained()
    {
        var outbox = StartWithTwoBlocksOverLimit();
        var room = outbox.StreamRoom.WaitWhilePausedAsync();
        await Task.Delay(50);
        // After 50 ms the room is still paused, because nothing has drained.
        Assert.False(room.IsCompleted);

        // Opening the gate lets the two queued blocks drain below the limit, which must resume the
        // room.
        _gate.Set();
        await room.WaitAsync(TimeSpan.FromSeconds(5));
        WaitIdle(outbox);
        // All three blocks arrive: the pause holds back the writer, not the blocks.
        Assert.Equal(3, _reports.Count);
    }

    [Fact]
    public void StartOfNewFileDropsUndeliveredBlocksAndFreesRoom()
    {
        var outbox = StartWithTwoBlocksOverLimit();
        Assert.False(outbox.StreamRoom.WaitWhilePausedAsync().IsCompleted);

        // A new-file Start while paused must free the room at once and drop the two queued blocks.
        // Only the block already inside the observer is reported.
        outbox.Start(0, liveStreaming: true, liveLimit: 10, newFile: true);
        Assert.True(outbox.StreamRoom.WaitWhilePausedAsync().IsCompleted);
        _gate.Set();
        WaitIdle(outbox);
        Assert.Single(_reports);
    }

    [Fact]
    public void LimitOfZeroNeverPauses()
    {
        var outbox = NewOutbox();
        _gate.Reset();
        outbox.Start(0, liveStreaming: true, liveLimit: 0, newFile: true);
        // Ten 1000-byte blocks queue behind the held observer, but a limit of zero means the room
        // never pauses.
        for (int i = 0; i < 10; i++)
            outbox.OnWritten(1000, new byte[1000]);

        Assert.True(outbox.StreamRoom.WaitWhilePausedAsync().IsCompleted);
        // Opening the gate lets the held delivery finish after the test ends.
        _gate.Set();
    }
}
