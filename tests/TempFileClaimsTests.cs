/*
 * Checks the process-wide temp-file claims: who wins, how paths match, and waiting on a holder.
 */
using Xunit;

namespace Downloader;

/// <summary>
/// Each test uses a fresh temp path and releases its claim before it ends, because claims are
/// process-wide and would otherwise leak into later tests.
/// </summary>
public sealed class TempFileClaimsTests
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".part");

    [Fact]
    public void FirstClaimWinsAcrossPathFormsUntilReleased()
    {
        // The relative form of the same path must match the claim taken with the absolute form in
        // TryClaim, IsClaimed and Release alike.
        var relative = Path.GetRelativePath(Environment.CurrentDirectory, _path);

        Assert.True(TempFileClaims.TryClaim(_path, CancellationToken.None));
        Assert.False(TempFileClaims.TryClaim(relative, CancellationToken.None));
        Assert.True(TempFileClaims.IsClaimed(relative));

        TempFileClaims.Release(relative);
        Assert.False(TempFileClaims.IsClaimed(_path));
        Assert.True(TempFileClaims.TryClaim(_path, CancellationToken.None));
        TempFileClaims.Release(_path);
    }

    [Fact]
    public async Task WaitReturnsOnceCancelledHolderReleases()
    {
        using var holder = new CancellationTokenSource();
        // The holder's token is cancelled before claiming, so this claim stands for a holder that
        // is stopping but has not released yet.
        holder.Cancel();
        TempFileClaims.TryClaim(_path, holder.Token);

        var wait = TempFileClaims.WaitWhileHolderStopsAsync(_path, CancellationToken.None);
        await Task.Delay(60);
        Assert.False(wait.IsCompleted);
        TempFileClaims.Release(_path);
        await wait.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task WaitReturnsAtOnceForRunningHolderAndThrowsOnOwnCancel()
    {
        TempFileClaims.TryClaim(_path, CancellationToken.None);
        // A holder whose token is not cancelled counts as running, so the wait completes at once.
        Assert.True(TempFileClaims.WaitWhileHolderStopsAsync(_path, CancellationToken.None).IsCompletedSuccessfully);
        TempFileClaims.Release(_path);

        using var holder = new CancellationTokenSource();
        holder.Cancel();
        TempFileClaims.TryClaim(_path, holder.Token);
        // This time the stopping holder doesn't release, so the caller's own token, cancelled
        // after 50 ms, must end the wait with an OperationCanceledException.
        using var cancel = new CancellationTokenSource(50);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TempFileClaims.WaitWhileHolderStopsAsync(_path, cancel.Token));
        TempFileClaims.Release(_path);
    }
}
