using System.Text.RegularExpressions;

namespace Brinoto.Diagnostics.Redaction;

/// <summary>
/// Shared redaction for support artifacts: any address, URL or account is replaced with a safe
/// placeholder while the surrounding diagnostic value is kept intact. A stateless static utility.
/// </summary>
public static class SupportTextRedactor
{
    public const string AddressPlaceholder = "[address]";
    public const string UrlPlaceholder = "[url]";
    public const string AccountPlaceholder = "[account]";

    // Compiled once per process: redacting a multi-thousand-line log is a hot path.
    private const RegexOptions Options = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    // The URL rule runs first so a URL is replaced whole rather than piecewise by the host name rule.
    private static readonly Regex Url = new Regex(@"\b[a-zA-Z][a-zA-Z0-9+.-]*://\S+", Options);

    // Windows account names (DOMAIN\user): a word-ish segment and a backslash, followed by a user
    // part that stops at whitespace or the next backslash.
    // The leading backslash guard keeps a log file path (C:\Users\Name\file.log) intact:
    // its "Users\Name" segment is a path tail, not an account. A segment that follows a path
    // folder and a space (C:\Program Files\App) is the rest of that folder name, not an account.
    private static readonly Regex Account = new Regex(@"(?<![\w\\])(?<!\\[^\s\\]*\s)[A-Za-z0-9._-]{1,63}\\[^\s\\]+", Options);

    // A dotted quad standing on its own. Quads that are part of a longer dotted or word token are
    // left alone. A leading "version=" / "contract=" / "engine=" label names the version of a binary
    // or contract ("version=136.0.7103.94"); that is release metadata, not a host. Only those three
    // labels, only a quad that follows immediately, so an address named any other way
    // ("host=10.1.2.3") is still redacted.
    private static readonly Regex Ipv4 = new Regex(@"(?<!(?:version|contract|engine)=)(?<![\w.])(?:\d{1,3}\.){3}\d{1,3}(?![\w.])", Options);

    // Simplified match, real enough for log lines, URLs and service errors: hex groups joined by
    // colons. Clock stamps (HH:mm:ss) share that shape and are never hosts, so IsKeptV6 keeps any
    // match with fewer than three colons and no "::".
    private static readonly Regex Ipv6 = new Regex(@"(?<![\w:.])[0-9A-Fa-f]*:[0-9A-Fa-f:]*(?![\w:])", Options);

    // Dotted names ending in an alphabetic top-level label, as a mail or domain target would
    // (mail.contoso.example). A name right after "step=" is left alone. Numeric stamps such as
    // HH:mm:ss.fffff remain readable because the last label must be letters.
    private static readonly Regex HostName = new Regex(@"(?<!step=)(?<![\w.-])(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]{2,24}(?![\w.-])", Options);

    // Module and package prefixes a dotted token can carry without being a host: type names in
    // exception text ("System.ServiceProcess.ServiceController.CanStop is not supported.") and
    // Brinoto component names. Matching is case-sensitive, so a lowercase domain that merely
    // starts with one of these words is still an address.
    private static readonly string[] KeptPrefixes = { "System.", "Microsoft.", "Brinoto.", "Newtonsoft." };

    // File names by extension: a file name dots like a host but names no machine.
    private static readonly string[] KeptSuffixes =
    {
        ".exe", ".dll", ".json", ".hsj", ".log", ".config", ".xml", ".txt", ".lock"
    };

    /// <summary>
    /// Order matters: URLs, then accounts, then IPv4, IPv6 and host names, so a later rule never
    /// rewrites part of an earlier placeholder or of a whole URL.
    /// </summary>
    public static string Redact(string? line)
    {
        // Null and empty input both come back as an empty string, never null.
        if (string.IsNullOrEmpty(line))
        {
            return string.Empty;
        }

        string result = line!;
        result = Url.Replace(result, UrlPlaceholder);
        result = Account.Replace(result, AccountPlaceholder);
        // Loopback addresses (127.x.x.x) name no remote machine and stay readable; every other
        // free-standing quad becomes the placeholder.
        result = Ipv4.Replace(result, m => IsLoopbackV4(m.Value) ? m.Value : AddressPlaceholder);
        result = Ipv6.Replace(result, m => IsKeptV6(m.Value) ? m.Value : AddressPlaceholder);
        result = HostName.Replace(result, m => IsKeptName(m.Value) ? m.Value : AddressPlaceholder);
        return result;
    }

    private static bool IsLoopbackV4(string value) => value.StartsWith("127.", System.StringComparison.Ordinal);

    private static bool IsKeptV6(string value)
    {
        // The bare loopback and unspecified IPv6 forms are kept even though they contain "::".
        if (value == "::1" || value == "::")
        {
            return true;
        }

        int colons = 0;
        foreach (char c in value)
        {
            if (c == ':')
            {
                colons++;
            }
        }

        // Fewer than three colons without "::" means a clock stamp such as 12:30:45 (two colons)
        // is kept, while fe80::1 or 2001:db8:0:0:1 is redacted.
        return colons < 3 && value.IndexOf("::", System.StringComparison.Ordinal) < 0;
    }

    private static bool IsKeptName(string value)
    {
        foreach (string prefix in KeptPrefixes)
        {
            // Ordinal comparison keeps prefix matching case-sensitive, so "system.contoso.example"
            // is still treated as a host.
            if (value.StartsWith(prefix, System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        foreach (string suffix in KeptSuffixes)
        {
            // Extensions compare ignoring case, so "Setup.EXE" is kept like "setup.exe".
            if (value.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Any other dotted name with an alphabetic last label is treated as a host.
        return false;
    }
}
