using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Brinoto.Core.Errors;
using Brinoto.Core.Secrets;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Parses VMess share links: <c>vmess://BASE64(json)</c>.
    /// </summary>
    /// <remarks>
    /// The JSON object is the common v2rayN form: <c>ps</c> (name), <c>add</c>, <c>port</c>,
    /// <c>id</c>, <c>aid</c>, <c>scy</c>, <c>net</c>, <c>type</c> (header type), <c>host</c>,
    /// <c>path</c>, <c>tls</c>, <c>sni</c>, <c>alpn</c> and <c>fp</c>. Numbers may be written as
    /// JSON numbers or as strings. The stream fields are mapped onto the URI parameter names and
    /// read by <see cref="StreamSettingsReader"/>, so every scheme reads them by the same rules.
    /// </remarks>
    public sealed class VmessLinkParser : IProfileLinkParser
    {
        public string Scheme
        {
            get { return "vmess"; }
        }

        public ProxyProtocol Protocol
        {
            get { return ProxyProtocol.Vmess; }
        }

        public ProfileParseResult Parse(string link, string profileId)
        {
            if (string.IsNullOrEmpty(link))
            {
                return ProfileParseResult.Failure(ErrorCode.MalformedLink, "The link is empty.");
            }

            // Same 8192-character cap as the other schemes.
            if (link.Length > 8192)
            {
                return ProfileParseResult.Failure(ErrorCode.LinkTooLarge, "The link exceeds the maximum accepted length.");
            }

            if (InputGuard.ContainsControlCharacters(link))
            {
                return ProfileParseResult.Failure(ErrorCode.ForbiddenCharacters, "The link contains control characters.");
            }

            if (!link.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase))
            {
                return ProfileParseResult.Failure(ErrorCode.UnsupportedScheme, "The link does not begin with vmess://.");
            }

            // A "#name" some clients append is not part of the payload; the name is read from
            // "ps" inside it.
            string body;
            string fragment;
            LinkParsingHelpers.SplitFragment(link.Substring("vmess://".Length), out body, out fragment);

            string json;
            if (!LinkParsingHelpers.TryDecodeBase64(body.TrimEnd('/'), out json))
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidBase64, "The VMess payload is not valid base64.");
            }

            IDictionary<string, string> fields;
            if (!TryReadObject(json, out fields))
            {
                return ProfileParseResult.Failure(ErrorCode.MalformedLink, "The VMess payload is not a JSON object.");
            }

            return BuildProfile(profileId, fields);
        }

        private ProfileParseResult BuildProfile(string profileId, IDictionary<string, string> fields)
        {
            List<ParseWarning> warnings = new List<ParseWarning>();

            // A bracketed IPv6 literal is accepted as well as a bare one.
            string host = Get(fields, "add");
            if (host != null && host.Length > 2 && host[0] == '[' && host[host.Length - 1] == ']')
            {
                host = host.Substring(1, host.Length - 2);
            }

            if (!InputGuard.IsValidHost(host))
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidServerAddress, "The server address is not a valid host name or IP address.");
            }

            int port;
            if (!InputGuard.TryParsePort(Get(fields, "port"), out port))
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidPort, "The port is not a number between 1 and 65535.");
            }

            string userId = Get(fields, "id");
            if (string.IsNullOrEmpty(userId))
            {
                return ProfileParseResult.Failure(ErrorCode.MissingRequiredField, "The VMess payload carries no user id.");
            }

            // An absent alter id means 0, the AEAD form.
            int alterId = 0;
            string rawAlterId = Get(fields, "aid");
            if (!string.IsNullOrEmpty(rawAlterId)
                && !int.TryParse(rawAlterId, NumberStyles.None, CultureInfo.InvariantCulture, out alterId))
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidFieldValue, "The VMess alter id is not a number.");
            }

            // An absent security setting means "auto", the engine's choice.
            string method = Get(fields, "scy");
            if (string.IsNullOrEmpty(method))
            {
                method = "auto";
            }

            IDictionary<string, string> query = ToStreamParameters(fields);

            TransportSettings transport;
            string unsupported;
            if (!StreamSettingsReader.TryReadTransport(query, warnings, out transport, out unsupported))
            {
                return ProfileParseResult.Failure(
                    BrinotoError.WithArgument(ErrorCode.UnsupportedTransport, "Unsupported VMess transport: " + unsupported, "transport", unsupported),
                    warnings);
            }

            SecuritySettings security;
            if (!StreamSettingsReader.TryReadSecurity(query, warnings, SecurityKind.None, out security, out unsupported))
            {
                return ProfileParseResult.Failure(
                    BrinotoError.WithArgument(ErrorCode.UnsupportedSecurity, "Unsupported VMess security layer: " + unsupported, "security", unsupported),
                    warnings);
            }

            Profile profile = new Profile(profileId, ProxyProtocol.Vmess, new ServerEndpoint(host, port));
            profile.Transport = transport;
            profile.Security = security;
            profile.Credentials.UserId = new Secret(userId);
            profile.Credentials.AlterId = alterId;
            profile.Credentials.EncryptionMethod = method.ToLowerInvariant();

            string name = Get(fields, "ps");
            string displayName = InputGuard.SanitizeDisplayName(name);
            profile.DisplayName = displayName;
            if (name != null && !string.Equals(name, displayName, StringComparison.Ordinal))
            {
                warnings.Add(ParseWarning.DisplayNameSanitized);
            }

            return ProfileParseResult.Success(profile, warnings);
        }

        /// <summary>
        /// Renames the JSON stream fields to the URI parameter names StreamSettingsReader reads:
        /// <c>net</c> becomes <c>type</c>, <c>type</c> becomes <c>headerType</c> and <c>tls</c>
        /// becomes <c>security</c>. For gRPC the path is the service name.
        /// </summary>
        private static IDictionary<string, string> ToStreamParameters(IDictionary<string, string> fields)
        {
            Dictionary<string, string> query = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);
            query.Remove("type");
            query.Remove("security");
            query.Remove("serviceName");

            string network = Get(fields, "net");
            if (network != null)
            {
                query["type"] = network;
            }

            string headerType = Get(fields, "type");
            if (headerType != null)
            {
                query["headerType"] = headerType;
            }

            string tls = Get(fields, "tls");
            if (tls != null)
            {
                query["security"] = tls;
            }

            TransportKind kind;
            if (network != null && StreamSettingsReader.TryMapTransport(network, out kind) && kind == TransportKind.Grpc)
            {
                string path = Get(fields, "path");
                query.Remove("path");
                if (path != null)
                {
                    query["serviceName"] = path;
                }
            }

            return query;
        }

        private static string Get(IDictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Reads the top-level string, number and boolean members of a JSON object. Nested objects,
        /// arrays and nulls are skipped. The first occurrence of a name wins.
        /// </summary>
        private static bool TryReadObject(string json, out IDictionary<string, string> fields)
        {
            fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The default quotas bound the depth (32) and the length of any one string, so a
                // hostile payload cannot make the reader do unbounded work.
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(bytes, new XmlDictionaryReaderQuotas()))
                {
                    XElement root = XElement.Load(reader);
                    if (!string.Equals((string)root.Attribute("type"), "object", StringComparison.Ordinal))
                    {
                        return false;
                    }

                    foreach (XElement element in root.Elements())
                    {
                        string type = (string)element.Attribute("type");
                        if (type == "object" || type == "array" || type == "null")
                        {
                            continue;
                        }

                        // A member name that is not a valid XML name is carried in an "item"
                        // attribute instead of the element name.
                        XAttribute item = element.Attribute("item");
                        string name = item != null ? item.Value : element.Name.LocalName;
                        if (!fields.ContainsKey(name))
                        {
                            fields[name] = element.Value;
                        }
                    }
                }

                return true;
            }
            catch (Exception)
            {
                // The framework's JSON reader throws more than XmlException on a malformed
                // payload; any of them means the link is refused, never that the parser throws.
                return false;
            }
        }
    }
}
