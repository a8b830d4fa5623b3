/*
 * Keeps a process-wide map from full temp-file path to the holding task's cancellation token,
 * guarded by one lock. A task claims a path, others check or wait on it, and the holder releases
 * it.
 */
namespace Downloader
{
    internal static class TempFileClaims
    {
        /// <summary>
        /// Path -> token of the task that holds it.
        /// </summary>
        private static readonly Dictionary<string, CancellationToken> Claimed = new(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        public static bool TryClaim(string path, CancellationToken owner)
        {
            lock (Claimed)
            {
                // TryAdd fails on a present key, so the first claimer keeps the path; full paths
                // make relative and absolute forms match.
                return Claimed.TryAdd(Path.GetFullPath(path), owner);
            }
        }

        public static bool IsClaimed(string path)
        {
            lock (Claimed)
            {
                return Claimed.ContainsKey(Path.GetFullPath(path));
            }
        }

        public static void Release(string path)
        {
            lock (Claimed)
            {
                // Removes the entry whoever holds it; the owner is not checked.
                Claimed.Remove(Path.GetFullPath(path));
            }
        }

        public static async Task WaitWhileHolderStopsAsync(string path, CancellationToken cancel)
        {
            while (IsHolderStopping(path))
            {
                // Polls every 20 ms until the path is free or its holder is not cancelled; throws
                // if cancel fires.
                await Task.Delay(20, cancel).ConfigureAwait(false);
            }
        }

        private static bool IsHolderStopping(string path)
        {
            lock (Claimed)
            {
                return Claimed.TryGetValue(Path.GetFullPath(path), out var owner) && owner.IsCancellationRequested;
            }
        }
    }
}
