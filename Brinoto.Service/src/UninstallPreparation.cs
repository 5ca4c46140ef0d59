using System;
using System.Collections.Generic;
using Brinoto.Contracts.Transport;

namespace Brinoto.Service
{
    /// <summary>
    /// What the uninstaller does with Brinoto's network settings before it deletes
    /// anything.
    /// </summary>
    /// <remarks>
    /// It asks the running service to tear the tunnel down, then to put back the network
    /// settings it changed.
    /// <para>
    /// Both messages are best-effort by design. Brinoto might not be running, might
    /// not be able to answer in time, or might not be reachable at all. None of those
    /// aborts the uninstall. Each failure is reported in plain language for the
    /// uninstaller to show.
    /// </para>
    /// </remarks>
    public static class UninstallPreparation
    {
        /// <summary>
        /// How long a disconnect is given.
        /// </summary>
        public static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(60);

        /// <summary>The same cap, for the settings repair.</summary>
        public static readonly TimeSpan RepairTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Returns what was asked and what came of it, one line per step, in the order
        /// they were tried.
        /// </summary>
        public static IList<string> Run()
        {
            // Filled in the order the steps are reached, so when an exception stops the sequence,
            // the lines already added show how far it got before the reason is appended.
            var lines = new List<string>();
            try
            {
                using (var client = new IpcClient())
                {
                    // Only five seconds to reach the pipe. A service that is not running fails
                    // here quickly, rather than after the full per-message timeouts.
                    client.Connect(TimeSpan.FromSeconds(5));
                    lines.Add("Asking Brinoto to disconnect.");
                    client.Invoke("connection.disconnect", null, DisconnectTimeout);
                    lines.Add("Putting back the settings Brinoto changed.");
                    // The repair is sent only after the disconnect has returned. A failed or
                    // timed-out disconnect skips the repair, because the exception leaves the
                    // block.
                    client.Invoke("netstate.repair", null, RepairTimeout);
                    lines.Add("The machine's network settings have been restored.");
                }
            }
            catch (IpcProtocolException failure)
            {
                lines.Add("Brinoto did not answer, so there was nothing to restore: " + failure.Message);
            }
            catch (TimeoutException)
            {
                // The failure message is not included here. Only the fact that time ran out is
                // reported.
                lines.Add("Brinoto did not answer in time. Continuing with the removal.");
            }
            catch (System.IO.IOException failure)
            {
                // The pipe is gone: nothing is running to ask.
                lines.Add("Brinoto is not running, so there was nothing to restore: " + failure.Message);
            }
            catch (UnauthorizedAccessException failure)
            {
                lines.Add("Brinoto could not be reached: " + failure.Message);
            }

            // Never throws for the four handled failures, so the uninstall goes on. An empty list
            // is never returned, because either a step line or a failure line is always added.
            return lines;
        }
    }
}
