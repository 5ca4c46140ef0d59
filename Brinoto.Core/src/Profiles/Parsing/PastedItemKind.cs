namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// What a <see cref="PastedItem"/> is.
    /// </summary>
    public enum PastedItemKind
    {
        /// <summary>A configuration share link (<c>vless</c>, <c>vmess</c>, <c>ss</c> or <c>trojan</c>).</summary>
        Configuration,

        /// <summary>An <c>https</c> or <c>http</c> address that may be a subscription.</summary>
        SubscriptionCandidate
    }
}
