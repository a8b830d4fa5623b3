/*
 * Moves download progress from the writing thread to an observer that runs on a thread pool
 * worker. OnWritten counts the bytes and, when a handler exists, queues live blocks and starts a
 * deliverer. The _delivering flag keeps at most one deliverer running. Deliver drains the work and
 * raises reports until none is left. Start must be called before any writes, and the StreamRoom
 * token lets the writer wait while the queued live bytes exceed the limit.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Downloader;

//Hands progress from the writing thread to the observer on a pool thread,
//so a slow observer never holds up the transfer. With live streaming each
//written block is queued together with its data and the running total;
//while the queued bytes exceed the live limit the stream room is paused,
//throttling the transfer until the deliverer catches up. Without live
//streaming only the bytes written since the last report are delivered.
internal sealed class ProgressOutbox
{
    private Action<long, long, Memory<byte>> _raise;
    private Func<bool> _hasHandler;
    private readonly ConcurrentQueue<LiveBlock> _liveBlocks;
    private readonly PauseTokenSource _streamRoom;
    private volatile bool _liveStreaming;
    private long _liveLimit;
    private long _liveBytes;
    private long _written;
    private long _reported;
    /// <summary>
    /// 1 while a deliverer is scheduled or running, 0 otherwise; only the thread that flips it from
    /// 0 to 1 may queue Deliver.
    /// </summary>
    private int _delivering;

    public ProgressOutbox(Action<long, long, Memory<byte>> raise, Func<bool> hasHandler)
    {
        _raise = raise;
        _hasHandler = hasHandler;
        _liveBlocks = new ConcurrentQueue<LiveBlock>();
        _streamRoom = new PauseTokenSource();
    }

    public PauseToken StreamRoom => _streamRoom.Token;

    public bool IsIdle => !HasWork && Volatile.Read(ref _delivering) == 0;

    public void Start(long writtenBytes, bool liveStreaming, long liveLimit, bool newFile)
    {
        // Dropping first clears blocks and releases the room left over from an earlier file,
        // before the counters are reset.
        if (newFile)
            DropUndelivered();

        _liveStreaming = liveStreaming;
        Volatile.Write(ref _liveLimit, liveLimit);
        Volatile.Write(ref _written, writtenBytes);
        // Reported starts equal to written, so bytes already present when resuming are never
        // delivered as progress.
        Interlocked.Exchange(ref _reported, writtenBytes);
        UpdateStreamRoom();
    }

    public long Written => Volatile.Read(ref _written);

    public void OnWritten(int length, Memory<byte> liveData)
    {
        // The read, add and write are not atomic, so only one thread may call this at a time.
        long written = Volatile.Read(ref _written) + length;
        Volatile.Write(ref _written, written);

        if (!_hasHandler())
        {
            //nobody listens: count the bytes as reported
            Interlocked.Exchange(ref _reported, written);
            return;
        }

        if (_liveStreaming)
        {
            // The block carries the running total: 4096 bytes written after 8192 give a total of
            // 12288.
            _liveBlocks.Enqueue(new LiveBlock(written, liveData));
            Interlocked.Add(ref _liveBytes, length);
            UpdateStreamRoom();
        }

        TryStartDeliverer();
    }

    //Discards queued blocks, marks everything written as reported and
    //releases the stream room.
    public void DropUndelivered()
    {
        while (_liveBlocks.TryDequeue(out var block))
        {
            Interlocked.Add(ref _liveBytes, -block.Data.Length);
        }

        Interlocked.Exchange(ref _reported, Volatile.Read(ref _written));
        _streamRoom.Resume();
    }

    private bool HasWork =>
        !_liveBlocks.IsEmpty ||
        (!_liveStreaming && Volatile.Read(ref _written) > Interlocked.Read(ref _reported));

    private void TryStartDeliverer()
    {
        if (Interlocked.CompareExchange(ref _delivering, 1, 0) == 0)
        {
            ThreadPool.QueueUserWorkItem(static outbox => outbox.Deliver(), this, false);
        }
    }

    private void Deliver()
    {
        while (true)
        {
            if (_liveBlocks.TryDequeue(out var block))
            {
                // The bytes leave the count and the room is updated before the observer runs, so a
                // slow observer does not keep the writer paused for its own block.
                Interlocked.Add(ref _liveBytes, -block.Data.Length);
                UpdateStreamRoom();
                _raise(block.Data.Length, block.Total, block.Data);
            }
            else if (!_liveStreaming && TryTakeNewBytes(out var progressed, out var total))
            {
                _raise(progressed, total, default);
            }
            else
            {
                Interlocked.Exchange(ref _delivering, 0);
                //work queued after the flag was dropped is picked up here
                if (!HasWork || Interlocked.CompareExchange(ref _delivering, 1, 0) != 0)
                    break;
            }
        }
    }

    private bool TryTakeNewBytes(out long progressed, out long total)
    {
        long reported = Interlocked.Read(ref _reported);
        total = Volatile.Read(ref _written);
        progressed = total - reported;
        // With reported at 100 and written at 250, this gives 150 progressed and a total of 250.
        // If Start or DropUndelivered moved _reported in between, the compare-exchange fails and
        // nothing is raised.
        return progressed > 0 && Interlocked.CompareExchange(ref _reported, total, reported) == reported;
    }

    private void UpdateStreamRoom()
    {
        long limit = Volatile.Read(ref _liveLimit);
        // A limit of zero or less turns throttling off.
        if (limit > 0 && Interlocked.Read(ref _liveBytes) > limit)
        {
            _streamRoom.Pause();
            //the deliverer may have drained the queue meanwhile
            if (Interlocked.Read(ref _liveBytes) <= limit)
                _streamRoom.Resume();
        }
        else
        {
            _streamRoom.Resume();
        }
    }

    //Total is the written byte count after this block.
    private readonly record struct LiveBlock(long Total, Memory<byte> Data);
}
