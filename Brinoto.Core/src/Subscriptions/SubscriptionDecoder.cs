using System;
using System.Collections.Generic;
using System.Globalization;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Brinoto.Core.Profiles.Parsing;

namespace Brinoto.Core.Subscriptions
{
    /// <summary>
    /// A configuration line of a subscription that could not be turned into a profile.
    /// </summary>
    public sealed class RejectedLine
    {
        public RejectedLine(int lineNumber, ErrorCode code)
        {
            LineNumber = lineNumber;
            Code = code;
        }

        /// <summary>One-based position among the configuration links of the body.</summary>
        public int LineNumber { get; private set; }

        public ErrorCode Code { get; private set; }
    }

    /// <summary>
    /// What a subscription body decoded to: the profiles, and the lines refused.
    /// </summary>
    public sealed class SubscriptionDecodeResult
    {
        private SubscriptionDecodeResult(BrinotoError error, IList<Profile> profiles, IList<RejectedLine> rejectedLines)
        {
            Error = error;
            Profiles = profiles;
            RejectedLines = rejectedLines;
        }

        /// <summary>True when the body gave at least one profile.</summary>
        public bool Succeeded
        {
            get { return Error == null; }
        }

        /// <summary>Why the body gave nothing usable, or <c>null</c>.</summary>
        public BrinotoError Error { get; private set; }

        /// <summary>The profiles, in the order of the body. Never null.</summary>
        public IList<Profile> Profiles { get; private set; }

        /// <summary>The refused configuration lines, in order. Never null.</summary>
        public IList<RejectedLine> RejectedLines { get; private set; }

        internal static SubscriptionDecodeResult Success(IList<Profile> profiles, IList<RejectedLine> rejectedLines)
        {
            return new SubscriptionDecodeResult(null, profiles, rejectedLines);
        }

        internal static SubscriptionDecodeResult Failure(BrinotoError error, IList<RejectedLine> rejectedLines)
        {
            return new SubscriptionDecodeResult(error, new List<Profile>(), rejectedLines);
        }
    }

    /// <summary>
    /// Turns a fetched subscription body into profiles.
    /// </summary>
    /// <remarks>
    /// A body is either plain text with one share link a line or the same text base64-encoded as
    /// a whole; <see cref="PastedText"/> finds the links in either form, and each goes through the
    /// same link parsers as a pasted link. Subscription addresses inside the body are ignored. A
    /// body that gives no profile at all is a failure, so a broken refresh never empties the
    /// subscription's list.
    /// </remarks>
    public sealed class SubscriptionDecoder
    {
        private readonly ProfileLinkParserRegistry _parsers;

        public SubscriptionDecoder(ProfileLinkParserRegistry parsers)
        {
            if (parsers == null)
            {
                throw new ArgumentNullException("parsers");
            }

            _parsers = parsers;
        }

        /// <summary>A decoder with the default link parsers.</summary>
        public static SubscriptionDecoder CreateDefault()
        {
            return new SubscriptionDecoder(ProfileLinkParserRegistry.CreateDefault());
        }

        /// <param name="body">The body as fetched.</param>
        /// <param name="subscriptionId">The subscription; profile ids are built from it and the line number.</param>
        public SubscriptionDecodeResult Decode(string body, string subscriptionId)
        {
            List<RejectedLine> rejected = new List<RejectedLine>();
            if (string.IsNullOrEmpty(body) || body.Trim().Length == 0)
            {
                return SubscriptionDecodeResult.Failure(
                    new BrinotoError(ErrorCode.SubscriptionContentInvalid, "The subscription body is empty."), rejected);
            }

            // PastedText would cut a longer body short and lose the links past the cut; a body
            // that large is refused instead.
            if (body.Length > PastedText.MaximumLength)
            {
                return SubscriptionDecodeResult.Failure(
                    new BrinotoError(ErrorCode.SubscriptionTooLarge, "The subscription body is larger than this client reads."), rejected);
            }

            List<Profile> profiles = new List<Profile>();
            int line = 0;
            foreach (PastedItem item in PastedText.Scan(body))
            {
                if (item.Kind != PastedItemKind.Configuration)
                {
                    continue;
                }

                line++;
                string id = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", subscriptionId, line);
                ProfileParseResult parsed = _parsers.Parse(item.Text, id);
                if (parsed.Succeeded)
                {
                    profiles.Add(parsed.Profile);
                }
                else
                {
                    rejected.Add(new RejectedLine(line, parsed.Error == null ? ErrorCode.MalformedLink : parsed.Error.Code));
                }
            }

            if (profiles.Count == 0)
            {
                return SubscriptionDecodeResult.Failure(
                    new BrinotoError(
                        ErrorCode.SubscriptionContentInvalid,
                        line == 0 ? "The subscription body holds no configuration links." : "No configuration link in the subscription body could be read."),
                    rejected);
            }

            return SubscriptionDecodeResult.Success(profiles, rejected);
        }
    }
}
