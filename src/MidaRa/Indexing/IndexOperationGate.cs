/*
 * Serializes index work through one process-wide single-slot semaphore and guards title commits
 * with a generation counter. A caller reads TitleGeneration, does its work, then passes that
 * number to TryCommitTitleAsync, which runs the commit only if no increment happened in between.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MidaRa.Indexing
{
    internal static class IndexOperationGate
    {
        public static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim TitleCommitLock = new SemaphoreSlim(1, 1);
        private static int _titleGeneration;

        public static async Task IncrementTitleGenerationAsync(CancellationToken cancellationToken)
        {
            // Taking the commit lock means an increment waits for any commit already running, so a
            // commit never completes after its generation has been replaced.
            await TitleCommitLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                Interlocked.Increment(ref _titleGeneration);
            }
            finally
            {
                TitleCommitLock.Release();
            }
        }

        public static int TitleGeneration => Volatile.Read(ref _titleGeneration);

        public static async Task<bool> TryCommitTitleAsync(int generation, Func<Task> commit)
        {
            await TitleCommitLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (generation != Volatile.Read(ref _titleGeneration))
                {
                    return false;
                }

                await commit().ConfigureAwait(false);
                return true;
            }
            finally
            {
                TitleCommitLock.Release();
            }
        }
    }
}
