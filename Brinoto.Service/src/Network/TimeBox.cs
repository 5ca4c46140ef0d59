using System;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Journal;
using Brinoto.Platform.Network;

namespace Brinoto.Service.Network
{
    // Small, and kept honest. A remote command does not get to decide how long the
    // machine is stuck waiting on one call into a container, and a cancelled command
    // does not get to abandon a change and move on with the host in an unknown state.
    internal static class TimeBox
    {
        // Cancellation here belongs to the caller, and the two fail differently. A caller
        // that went away is told so with its own exception rather than having it
        // disguised as a timeout.
        internal static async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> operation, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Checked before the operation starts, so a caller already gone never begins a change.
            cancellationToken.ThrowIfCancellationRequested();

            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                Task<T> work = operation(linked.Token);
                Task delay = Task.Delay(timeout, linked.Token);

                Task winner = await Task.WhenAny(work, delay).ConfigureAwait(false);

                // The delay shares the linked token, so losing the race means either the timeout
                // elapsed or the caller cancelled.
                if (!ReferenceEquals(winner, work))
                {
                    // Tells the operation to stop. Its later fault is observed instead of being
                    // left unobserved.
                    linked.Cancel();
                    Forget(work);

                    // A caller that went away gets its own cancellation, not a timeout.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }

                    throw new TimeoutException("The operation did not finish within its timeout.");
                }

                linked.Cancel();
                Forget(delay);

                // Rethrows the operation's own fault or cancellation unchanged.
                return await work.ConfigureAwait(false);
            }
        }

        internal static async Task RunAsync(Func<CancellationToken, Task> operation, TimeSpan timeout, CancellationToken cancellationToken)
        {
            await RunAsync(async delegate (CancellationToken token)
            {
                await operation(token).ConfigureAwait(false);
                return true;
            }, timeout, cancellationToken).ConfigureAwait(false);
        }

        private static void Forget(Task task)
        {
            // Reading Exception marks a fault as observed. Cancelled or completed tasks need
            // nothing.
            task.ContinueWith(delegate (Task completed)
            {
                GC.KeepAlive(completed.Exception);
            }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
