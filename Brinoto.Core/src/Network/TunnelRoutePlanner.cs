using System;
using System.Collections.Generic;
using System.Globalization;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// Turns what is known about a host into the changes that will tunnel its traffic, or into a refusal.
    /// It is a pure function of its inputs: it reads no system state and changes none.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Selective routing is not offered.</b> Routing only some prefixes through the tunnel would route
    /// every other address outside it while the connection reports as active. The only shape offered is
    /// <i>capture everything except the server address</i>.
    /// </para>
    /// </remarks>
    public static class TunnelRoutePlanner
    {
        /// <summary>
        /// Metric for every route this plan adds, on the tunnel adapter and for bypass routes alike.
        /// </summary>
        public const int RouteMetric = 0;

        /// <summary>
        /// Chooses the address the bypass route for <paramref name="underlay"/> is aimed at.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The bypass route has to be an exact-prefix route to the address the tunnel actually connects to.
        /// The first usable IPv4 address is preferred.
        /// </para>
        /// <para>
        /// An IPv6 address is used only when no usable IPv4 address is in the list and the host has an IPv6
        /// default route.
        /// </para>
        /// </remarks>
        /// <returns>The address to route, or <c>null</c> if nothing in the list can be one.</returns>
        public static NetworkAddress ChooseDialAddress(IList<NetworkAddress> addresses, NetworkUnderlay underlay)
        {
            if (addresses == null || underlay == null)
            {
                return null;
            }

            NetworkAddress ipv6 = null;
            // Looked up once before the loop, so an IPv6 address counts as usable only when the
            // host has an IPv6 default route at call time.
            bool ipv6HasRoute = underlay.PreferredDefaultRoute(AddressFamily.Ipv6) != null;

            foreach (NetworkAddress address in addresses)
            {
                if (address == null || address.IsUnroutableForTunnel)
                {
                    continue;
                }

                // IPv6 candidates are parked rather than returned, so an IPv4 address later in the
                // list still wins over an IPv6 address earlier in it.
                if (address.Family == AddressFamily.Ipv6)
                {
                    // Only the first usable IPv6 address is kept, so the IPv6 fallback follows the
                    // order given.
                    if (ipv6HasRoute && ipv6 == null)
                    {
                        ipv6 = address;
                    }

                    continue;
                }

                // The first usable non-IPv6 address returns at once, without scanning the rest.
                return address;
            }

            return ipv6;
        }

        /// <summary>
        /// Builds a connect plan in a fixed order: bypass routes, IPv4 capture, IPv6 handling, then
        /// resolver changes. Each precondition failure returns a refusal instead of a partial plan.
        /// </summary>
        public static TunnelPlanResult Build(TunnelPlanRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (request.ServerAddresses.Count == 0)
            {
                // No address means no bypass route, and the capture routes would then carry this computer's
                // own connection to its server inside the tunnel.
                return TunnelPlanResult.Failed(
                    ErrorCode.BootstrapResolutionFailed,
                    "No server address was resolved, so no bypass route can be built and the tunnel would " +
                    "capture the engine's own traffic.",
                    Ipv6Outcome.NotPresent);
            }

            UnderlayDefaultRoute egress = request.Underlay.PreferredDefaultRoute(AddressFamily.Ipv4);
            if (egress == null)
            {
                return TunnelPlanResult.Failed(
                    ErrorCode.NoDefaultRoute,
                    "The host has no IPv4 default route, so there is no network to tunnel over.",
                    Ipv6Outcome.NotPresent);
            }

            // The default route names its interface only by id, and the on-link test for bypass
            // next hops needs the enumerated interface.
            UnderlayInterface egressInterface = request.Underlay.Find(egress.InterfaceId);
            if (egressInterface == null)
            {
                return TunnelPlanResult.Failed(
                    ErrorCode.UnsupportedNetworkTopology,
                    "The preferred default route names an interface that was not enumerated.",
                    Ipv6Outcome.NotPresent);
            }

            // If the default route already points at the tunnel adapter, bypass routes would aim
            // the server's traffic back into the tunnel.
            if (egress.InterfaceId.Equals(request.TunnelInterface))
            {
                return TunnelPlanResult.Failed(
                    ErrorCode.ServerRouteLoop,
                    "The preferred default route already leaves through the tunnel adapter.",
                    Ipv6Outcome.NotPresent);
            }

            if (egressInterface.IsForeignTunnel)
            {
                // Adding routes to this adapter would be modifying another program's work.
                return TunnelPlanResult.Failed(
                    ErrorCode.NetworkConflict,
                    "This computer currently reaches the internet through another VPN or tunnel program. " +
                    "Brinoto will not add routes to an adapter it does not own. Disconnect the other program first.",
                    Ipv6Outcome.NotPresent);
            }

            List<PlannedNetworkStep> steps = new List<PlannedNetworkStep>();
            List<string> announcements = new List<string>();

            ErrorCode failure;
            string detail;
            // A failed bypass stage reports NotPresent for IPv6 because IPv6 handling has not run
            // yet.
            if (!TryAddBypassRoutes(request, egress, egressInterface, steps, announcements, out failure, out detail))
            {
                return TunnelPlanResult.Failed(failure, detail, Ipv6Outcome.NotPresent);
            }

            // IPv4 capture must come after the bypass routes: adding the capture first would capture the
            // engine's own connection to its server.
            AddCaptureRoutes(AddressFamily.Ipv4, request.TunnelGateway, request.TunnelInterface, steps);

            Ipv6Outcome ipv6Outcome;
            // A refusal here carries the outcome TryHandleIpv6 set, for example Leaking, rather
            // than NotPresent.
            if (!TryHandleIpv6(request, steps, announcements, out ipv6Outcome, out failure, out detail))
            {
                return TunnelPlanResult.Failed(failure, detail, ipv6Outcome);
            }

            // Resolver steps come last, after every route is in place.
            AddResolverSteps(request, steps, announcements);

            // The cap of 64 applies to the finished plan. Each distinct server address, each IPv4
            // default-route adapter and each capture half adds one step.
            if (steps.Count > NetworkChangePlan.MaximumStepCount)
            {
                return TunnelPlanResult.Failed(
                    ErrorCode.UnsupportedNetworkTopology,
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "This host needs {0} changes, more than a single transaction may carry. " +
                        "Too many active adapters or resolved server addresses.",
                        steps.Count),
                    Ipv6Outcome.NotPresent);
            }

            TunnelPlanResult result = TunnelPlanResult.Built(
                new NetworkChangePlan(NetworkTransactionKind.Connect, steps),
                ipv6Outcome,
                egress.InterfaceId);
            // Announcements are copied only once the plan is built; a refused plan drops them.
            for (int i = 0; i < announcements.Count; i++)
            {
                result.Announcements.Add(announcements[i]);
            }

            return result;
        }

        // One /32 or /128 route per distinct server address, visited in the order given. A duplicate is
        // skipped so that no step is named twice and the plan's bypass count is the host's distinct
        // address count.
        private static bool TryAddBypassRoutes(
            TunnelPlanRequest request,
            UnderlayDefaultRoute egress,
            UnderlayInterface egressInterface,
            List<PlannedNetworkStep> steps,
            List<string> announcements,
            out ErrorCode failure,
            out string detail)
        {
            failure = ErrorCode.None;
            detail = string.Empty;

            // Canonical text is the dedup key, so two spellings of one address produce a single
            // route.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int index = 0;

            foreach (NetworkAddress server in request.ServerAddresses)
            {
                // One null or unroutable address refuses the whole plan instead of being skipped.
                if (server == null)
                {
                    failure = ErrorCode.BootstrapResolutionFailed;
                    detail = "A resolved server address is null.";
                    return false;
                }

                if (server.IsUnroutableForTunnel)
                {
                    failure = ErrorCode.UnsupportedNetworkTopology;
                    detail = "A resolved server address is a loopback, link-local, or multicast address and " +
                             "cannot be a real endpoint.";
                    return false;
                }

                if (!seen.Add(server.Canonical))
                {
                    continue;
                }

                if (server.Family == AddressFamily.Ipv6)
                {
                    // An IPv6 address is bypassed through the IPv6 default route rather than the IPv4 one.
                    UnderlayDefaultRoute egress6 = request.Underlay.PreferredDefaultRoute(AddressFamily.Ipv6);
                    if (egress6 == null)
                    {
                        announcements.Add(
                            "An IPv6 address for the server was skipped because this computer has no IPv6 route " +
                            "to the internet.");
                        continue;
                    }

                    // Find may return null here; AddBypassRoute then skips the on-link test and
                    // uses the IPv6 default route's next hop.
                    AddBypassRoute(server, egress6, request.Underlay.Find(egress6.InterfaceId), index++, steps);
                    continue;
                }

                // The index advances only for routes actually added, so step ids run bypass.0,
                // bypass.1 and so on with no gaps.
                AddBypassRoute(server, egress, egressInterface, index++, steps);
            }

            // Only IPv6 addresses may have been skipped, so this detects a list of IPv6 addresses
            // on a host with no IPv6 default route.
            bool anyBypass = false;
            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i].StepId.StartsWith("bypass.", StringComparison.Ordinal))
                {
                    anyBypass = true;
                    break;
                }
            }

            if (!anyBypass)
            {
                failure = ErrorCode.ServerBypassFailed;
                detail = "No server address could be given a route outside the tunnel.";
                return false;
            }

            return true;
        }

        private static void AddBypassRoute(
            NetworkAddress server,
            UnderlayDefaultRoute egress,
            UnderlayInterface egressInterface,
            int index,
            List<PlannedNetworkStep> steps)
        {
            // The full bit length makes an exact-host route, /32 for IPv4 or /128 for IPv6, which
            // beats both /1 capture halves.
            int length = server.BitLength;

            NetworkAddress nexthop;
            // An on-link server is reached directly, so its route gets the unspecified next hop
            // instead of the gateway.
            if (egressInterface != null && egressInterface.IsOnLink(server))
            {
                nexthop = NetworkAddress.Unspecified(server.Family);
            }
            else
            {
                nexthop = egress.NextHop;
            }

            NetworkStateKey key = NetworkStateVocabulary.RouteKey(server, length, egress.InterfaceId);
            NetworkStateValue value = NetworkStateVocabulary.RouteValue(
                server,
                length,
                nexthop,
                egress.InterfaceId,
                RouteMetric);

            steps.Add(new PlannedNetworkStep(
                string.Format(CultureInfo.InvariantCulture, "bypass.{0}", index),
                key,
                NetworkStateOperation.Create,
                value));
        }

        // The two /1 halves of the address space beat the host's own /0 default route by prefix length.
        private static void AddCaptureRoutes(
            AddressFamily family,
            NetworkAddress tunnelGateway,
            NetworkInterfaceId tunnelInterface,
            List<PlannedNetworkStep> steps)
        {
            NetworkAddress zero = NetworkAddress.Unspecified(family);

            byte[] upperBytes = new byte[zero.BitLength / 8];
            upperBytes[0] = 0x80;
            NetworkAddress upper = NetworkAddress.FromBytes(upperBytes);

            // These prefixes become step ids such as capture4.lower; ids must stay distinct within
            // a plan.
            string stepIdPrefix = family == AddressFamily.Ipv6 ? "capture6" : "capture4";

            AddCaptureRoute(zero, tunnelGateway, tunnelInterface, stepIdPrefix + ".lower", steps);
            AddCaptureRoute(upper, tunnelGateway, tunnelInterface, stepIdPrefix + ".upper", steps);
        }

        private static void AddCaptureRoute(
            NetworkAddress destination,
            NetworkAddress tunnelGateway,
            NetworkInterfaceId tunnelInterface,
            string stepId,
            List<PlannedNetworkStep> steps)
        {
            NetworkStateKey key = NetworkStateVocabulary.RouteKey(destination, 1, tunnelInterface);
            NetworkStateValue value = NetworkStateVocabulary.RouteValue(
                destination,
                1,
                tunnelGateway,
                tunnelInterface,
                RouteMetric);

            steps.Add(new PlannedNetworkStep(stepId, key, NetworkStateOperation.Create, value));
        }

        // "Carried" and "contained" both keep real IPv6 traffic inside the tunnel, which is what stops a
        // site that prefers IPv6 from choosing it and leaving outside the tunnel. Containment breaks
        // IPv6-only sites for as long as the tunnel is up.
        private static bool TryHandleIpv6(
            TunnelPlanRequest request,
            List<PlannedNetworkStep> steps,
            List<string> announcements,
            out Ipv6Outcome outcome,
            out ErrorCode failure,
            out string detail)
        {
            failure = ErrorCode.None;
            detail = string.Empty;

            // A host with no IPv6 egress has nothing that could leak, so no IPv6 routes are added
            // whatever the policy.
            if (!request.Underlay.HasEgress(AddressFamily.Ipv6))
            {
                outcome = Ipv6Outcome.NotPresent;
                return true;
            }

            if (request.Ipv6Policy == Ipv6TunnelPolicy.Ignore)
            {
                // Ignoring IPv6 on a host that has an IPv6 route would leave it outside the tunnel while the
                // connection reports as protected, so this is refused.
                outcome = Ipv6Outcome.Leaking;
                failure = ErrorCode.Ipv6LeakRisk;
                detail = "This computer has an IPv6 route to the internet. Leaving it alone would send IPv6 " +
                         "traffic outside the tunnel while reporting the connection as protected.";
                return false;
            }

            // Carry needs a real tunnel IPv6 gateway. Without one, refusing is chosen over quietly
            // switching to containment.
            if (request.Ipv6Policy == Ipv6TunnelPolicy.Carry)
            {
                if (request.TunnelGatewayIpv6 == null)
                {
                    outcome = Ipv6Outcome.Leaking;
                    failure = ErrorCode.Ipv6LeakRisk;
                    detail = "IPv6 was to be carried through the tunnel, but the tunnel adapter has no IPv6 " +
                             "address to carry it to.";
                    return false;
                }

                AddCaptureRoutes(
                    AddressFamily.Ipv6,
                    request.TunnelGatewayIpv6,
                    request.TunnelInterface,
                    steps);

                outcome = Ipv6Outcome.Carried;
                return true;
            }

            // Contained: IPv6 is captured to the tunnel adapter, using a link-local gateway when the tunnel
            // has no IPv6 address, so the held traffic never leaves this computer.
            NetworkAddress held = request.TunnelGatewayIpv6 ?? NetworkAddress.Parse("fe80:0000:0000:0000:0000:0000:0000:0001");
            // Contained uses the same /1 capture as Carry, just with a gateway that may be
            // link-local.
            AddCaptureRoutes(AddressFamily.Ipv6, held, request.TunnelInterface, steps);

            announcements.Add(
                "IPv6 traffic is held at the tunnel rather than carried through it, so websites that are " +
                "only reachable over IPv6 will not load while you are connected. It is done this way so " +
                "that IPv6 cannot bypass the tunnel.");

            outcome = Ipv6Outcome.Contained;
            return true;
        }

        // The tunnel adapter and every adapter with an IPv4 default route are pointed at the one resolver,
        // except adapters that belong to another tunnel program, which are left untouched.
        private static void AddResolverSteps(
            TunnelPlanRequest request,
            List<PlannedNetworkStep> steps,
            List<string> announcements)
        {
            ResolverPlan resolvers = request.Resolvers;
            // With no change required the reason is still announced, but no DNS step is added.
            if (resolvers == null || !resolvers.RequiresChange || resolvers.Resolver == null)
            {
                // Announced rather than silent: the user is told what happens with DNS and why.
                if (resolvers != null)
                {
                    announcements.Add(resolvers.Reason);
                }

                return;
            }

            announcements.Add(resolvers.Reason);

            List<NetworkAddress> addresses = new List<NetworkAddress>();
            addresses.Add(resolvers.Resolver);

            // One value is shared by the tunnel step and every underlay step, so all adapters get
            // the same single resolver.
            NetworkStateValue value = NetworkStateVocabulary.DnsValue(AddressFamily.Ipv4, addresses, false);

            steps.Add(new PlannedNetworkStep(
                "dns.tunnel",
                NetworkStateVocabulary.DnsKey(AddressFamily.Ipv4, request.TunnelInterface),
                NetworkStateOperation.Modify,
                value));

            // Keyed by LUID so two records for one adapter cannot both be counted.
            HashSet<ulong> touched = new HashSet<ulong>();
            // The tunnel adapter is seeded first so that a default route on it is not given a
            // second DNS step.
            touched.Add(request.TunnelInterface.Luid);

            int index = 0;
            foreach (UnderlayDefaultRoute route in request.Underlay.DefaultRoutesFor(AddressFamily.Ipv4))
            {
                if (!touched.Add(route.InterfaceId.Luid))
                {
                    continue;
                }

                UnderlayInterface owner = request.Underlay.Find(route.InterfaceId);
                // A default route whose interface was not enumerated is skipped without
                // announcement.
                if (owner == null)
                {
                    continue;
                }

                if (owner.IsForeignTunnel)
                {
                    // This is announced once per foreign adapter, so several foreign adapters
                    // repeat the same message.
                    announcements.Add(
                        "Another VPN or tunnel program is installed. Brinoto has left its settings untouched.");
                    continue;
                }

                steps.Add(new PlannedNetworkStep(
                    string.Format(CultureInfo.InvariantCulture, "dns.underlay.{0}", index++),
                    NetworkStateVocabulary.DnsKey(AddressFamily.Ipv4, route.InterfaceId),
                    NetworkStateOperation.Modify,
                    value));
            }
        }
    }
}
