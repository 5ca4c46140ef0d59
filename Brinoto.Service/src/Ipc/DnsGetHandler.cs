/*
 * Returns the stored name server preference, read from the registry and projected onto the
 * contract report.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Service.Dns;

namespace Brinoto.Service.Ipc
{
    public sealed class DnsGetHandler : IRequestHandler
    {
        private readonly DnsPreferenceRegistry _preferences;

        public DnsGetHandler(DnsPreferenceRegistry preferences)
        {
            if (preferences == null) throw new ArgumentNullException("preferences");
            _preferences = preferences;
        }

        public string Method { get { return "dns.get"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            // Reads the registry's current value on each call. The mapped report also lists every
            // built-in preset.
            return RequestResult.Success(DnsPreferenceMapper.ToContract(_preferences.Current));
        }
    }
}
