using System;
using System.Collections.Generic;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Outcome of parsing a share link: a valid profile, a stable error, or warnings.
    /// </summary>
    public sealed class ProfileParseResult
    {
        private ProfileParseResult(Profile? profile, BrinotoError? error, IList<ParseWarning> warnings)
        {
            Profile = profile;
            Error = error;
            Warnings = warnings;
        }

        /// <summary>The parsed profile, or <c>null</c> when parsing failed.</summary>
        public Profile? Profile { get; private set; }

        /// <summary>The stable reason, or <c>null</c> when parsing succeeded.</summary>
        public BrinotoError? Error { get; private set; }

        /// <summary>Non-fatal observations. Never null, possibly empty.</summary>
        public IList<ParseWarning> Warnings { get; private set; }

        /// <summary>
        /// Success is defined by the profile alone. A failure can still carry warnings.
        /// </summary>
        public bool Succeeded
        {
            get { return Profile != null; }
        }

        /// <param name="profile">The parsed profile.</param>
        /// <param name="warnings">Non-fatal observations, or <c>null</c> for none.</param>
        public static ProfileParseResult Success(Profile profile, IList<ParseWarning>? warnings = null)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            // Warnings are never null, so callers can iterate them without checking.
            return new ProfileParseResult(profile, null, warnings ?? new List<ParseWarning>());
        }

        /// <param name="error">The stable reason.</param>
        /// <param name="warnings">Non-fatal observations collected before the failure, or <c>null</c>.</param>
        public static ProfileParseResult Failure(BrinotoError error, IList<ParseWarning>? warnings = null)
        {
            if (error == null)
            {
                throw new ArgumentNullException("error");
            }

            // Warnings gathered before the failure travel with the error so the caller can still
            // report them.
            return new ProfileParseResult(null, error, warnings ?? new List<ParseWarning>());
        }

        /// <summary>Convenience failure carrying only a code and a technical detail.</summary>
        public static ProfileParseResult Failure(ErrorCode code, string technicalDetail)
        {
            return Failure(new BrinotoError(code, technicalDetail));
        }
    }
}
