using System;
using System.IO;
using System.Threading;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;

namespace Brinoto.Updater
{
    /// <summary>
    /// Health check built on the service's own pipe: the only evidence that the new copy has
    /// started is that it answers the contract it will be asked to answer.
    /// </summary>
    /// <remarks>
    /// A new service that starts, writes its log and stops still looks healthy to Service
    /// Control Manager. Connecting and asking <c>service.info</c> is what ties success to the
    /// product doing its job rather than to the process existing.
    /// </remarks>
    public sealed class IpcServiceHealthCheck : IServiceHealthCheck
    {
        public bool IsHealthy(TimeSpan within, Action<string> report)
        {
            // The wait is bounded. Each attempt can itself take up to 5 seconds to connect and 10
            // seconds to get an answer, so the whole check can run past the given time by about 15
            // seconds.
            DateTime deadline = DateTime.UtcNow.Add(within);

            while (DateTime.UtcNow < deadline)
            {
                if (AnswersOnce(report))
                {
                    return true;
                }

                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            return false;
        }

        private static bool AnswersOnce(Action<string> report)
        {
            try
            {
                using (IpcClient client = new IpcClient())
                {
                    client.Connect(TimeSpan.FromSeconds(5));
                    ServiceInfoResponse info = client.InvokeFor<ServiceInfoResponse>(
                        "service.info", null, TimeSpan.FromSeconds(10));

                    // A connection without a parsed reply is not enough: the check counts as
                    // passed only when the service actually answers service.info.
                    if (info == null)
                    {
                        return false;
                    }

                    if (report != null)
                    {
                        report("The new service answered: version "
                            + (info.ServiceVersion ?? "unknown")
                            + ", contract " + (info.ContractVersion ?? "unknown"));
                    }
                    return true;
                }
            }
            catch (IpcProtocolException)
            {
                return false;
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
