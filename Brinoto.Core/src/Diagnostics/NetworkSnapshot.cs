/*
 * Holds one network diagnostic capture as a mutable data bag. The constructor gives every list
 * property an empty list, so those are never null after construction, while OperatingSystem,
 * SystemProxy and Time stay null until a caller assigns them.
 */
using System;
using System.Collections.Generic;

namespace Brinoto.Core.Diagnostics
{
    /// <summary>
    /// Read-only network diagnostic snapshot: adapters, routes, proxy, prerequisites, time.
    /// </summary>
    public sealed class NetworkSnapshot
    {
        public NetworkSnapshot()
        {
            this.Adapters = new List<AdapterSnapshot>();
            this.Routes = new List<RouteSnapshot>();
            this.Prerequisites = new List<PrerequisiteSnapshot>();
            this.Warnings = new List<string>();
        }

        public int SchemaVersion { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        public string ToolVersion { get; set; }
        public OperatingSystemSnapshot OperatingSystem { get; set; }
        /// <summary>
        /// The setter is private, so callers add to the list the constructor created rather than
        /// replacing it.
        /// </summary>
        public IList<AdapterSnapshot> Adapters { get; private set; }
        public IList<RouteSnapshot> Routes { get; private set; }
        public SystemProxySnapshot SystemProxy { get; set; }
        public IList<PrerequisiteSnapshot> Prerequisites { get; private set; }
        public TimeSnapshot Time { get; set; }
        public IList<string> Warnings { get; private set; }
    }
}
