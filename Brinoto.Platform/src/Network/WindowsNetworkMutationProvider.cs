/*
 * Sends observe, apply and revert requests for the resolver and the IPv4 and IPv6 default routes
 * to WindowsRouteMutator or WindowsResolverMutator, according to the key's kind, and runs the
 * chosen call on the default thread-pool scheduler. Argument checks run synchronously, so a null
 * key or value, or an unreadable value, throws to the caller rather than faulting the returned
 * task. Supports and the three switches cover the same three kinds; any other kind faults the task
 * with NetworkMutationUnsupported.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// The Windows end of the network-state mutation seam: the default routes
    /// and the resolver. Each operation runs on the thread pool, since the
    /// contract it implements is asynchronous.
    /// </summary>
    public sealed class WindowsNetworkMutationProvider : INetworkMutationProvider
    {
        public bool Supports(NetworkStateKind kind)
        {
            switch (kind)
            {
                case NetworkStateKind.Resolver:
                case NetworkStateKind.Ipv4DefaultRoute:
                case NetworkStateKind.Ipv6DefaultRoute:
                    return true;
                default:
                    return false;
            }
        }

        public Task<NetworkStateValue> ObserveAsync(
            NetworkStateKey key, CancellationToken cancellationToken)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            // The kind is checked inside the queued work, so an unsupported kind faults the task
            // instead of throwing here.
            return Run(delegate
            {
                switch (key.Kind)
                {
                    case NetworkStateKind.Ipv4DefaultRoute:
                    case NetworkStateKind.Ipv6DefaultRoute:
                        return WindowsRouteMutator.Observe(key);
                    case NetworkStateKind.Resolver:
                        return WindowsResolverMutator.Observe(key);
                    default:
                        throw Unsupported(key.Kind);
                }
            }, cancellationToken);
        }

        public Task ApplyAsync(
            NetworkStateKey key, NetworkStateValue desired, CancellationToken cancellationToken)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (desired == null)
            {
                throw new ArgumentNullException("desired");
            }
            if (desired.IsUnreadable)
            {
                // An unreadable value is never written to the system.
                throw new NetworkMutationException(
                    ErrorCode.NetworkMutationImpossible,
                    "A change cannot be asked to produce an unreadable value.");
            }
            // The delegate returns true only to fit Run's Func<T> shape; the Task<bool> is handed
            // out as a plain Task.
            return Run(delegate
            {
                switch (key.Kind)
                {
                    case NetworkStateKind.Ipv4DefaultRoute:
                    case NetworkStateKind.Ipv6DefaultRoute:
                        WindowsRouteMutator.Apply(key, desired);
                        return true;
                    case NetworkStateKind.Resolver:
                        WindowsResolverMutator.Apply(key, desired);
                        return true;
                    default:
                        throw Unsupported(key.Kind);
                }
            }, cancellationToken);
        }

        public Task RevertAsync(
            NetworkStateKey key, NetworkStateValue original, CancellationToken cancellationToken)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (original == null)
            {
                throw new ArgumentNullException("original");
            }
            // Revert refuses an unreadable captured value with NetworkRevertFailed, while Apply
            // uses NetworkMutationImpossible for the same condition.
            if (original.IsUnreadable)
            {
                throw new NetworkMutationException(
                    ErrorCode.NetworkRevertFailed,
                    "The captured value is unreadable, so there is nothing safe to restore to.");
            }
            return Run(delegate
            {
                switch (key.Kind)
                {
                    case NetworkStateKind.Ipv4DefaultRoute:
                    case NetworkStateKind.Ipv6DefaultRoute:
                        WindowsRouteMutator.Revert(key, original);
                        return true;
                    case NetworkStateKind.Resolver:
                        WindowsResolverMutator.Revert(key, original);
                        return true;
                    default:
                        throw Unsupported(key.Kind);
                }
            }, cancellationToken);
        }

        private static NetworkMutationException Unsupported(NetworkStateKind kind)
        {
            // The message includes the kind's enum name.
            return new NetworkMutationException(
                ErrorCode.NetworkMutationUnsupported,
                "Brinoto does not change " + kind + " on this system, by design.");
        }

        private static Task<T> Run<T>(Func<T> work, CancellationToken cancellationToken)
        {
            // An already-cancelled token yields a cancelled task without queuing any work.
            if (cancellationToken.IsCancellationRequested)
            {
                var source = new TaskCompletionSource<T>();
                source.SetCanceled();
                return source.Task;
            }
            // StartNew also receives the token, so cancellation before the work starts cancels the
            // task, but once the work is running it is not interrupted; DenyChildAttach keeps
            // tasks started inside the work from attaching to it.
            return Task.Factory.StartNew(
                work, cancellationToken, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
        }
    }
}
