/*
 * A pause switch between two threads: the source is paused and resumed, and its token lets a writer
 * wait while it is paused. Pause and Resume are thread-safe and may be called again in the state
 * they set.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Downloader;

internal sealed class PauseTokenSource
{
    // Null while running; while paused, the task that Resume completes.
    private TaskCompletionSource _resumed;

    public PauseToken Token => new PauseToken(this);

    public void Pause()
    {
        if (Volatile.Read(ref _resumed) == null)
        {
            // Continuations run off the thread that resumes, so Resume never runs the writer.
            Interlocked.CompareExchange(ref _resumed, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), null);
        }
    }

    public void Resume()
    {
        Interlocked.Exchange(ref _resumed, null)?.TrySetResult();
    }

    internal Task WaitWhilePausedAsync()
    {
        return Volatile.Read(ref _resumed)?.Task ?? Task.CompletedTask;
    }
}

//Handed to the writer, which can only wait on it.
internal readonly struct PauseToken
{
    private readonly PauseTokenSource _source;

    public PauseToken(PauseTokenSource source)
    {
        _source = source;
    }

    public Task WaitWhilePausedAsync() => _source.WaitWhilePausedAsync();
}
