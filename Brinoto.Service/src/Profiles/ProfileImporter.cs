namespace Brinoto.Service.Profiles
{
    using System.Collections.Generic;
    using Brinoto.Core.Errors;
    using Brinoto.Core.Profiles;
    using Brinoto.Core.Profiles.Parsing;

    /// <summary>The outcome of importing one link.</summary>
    public sealed class ImportOutcome
    {
        /// <summary>Creates a new <see cref="ImportOutcome"/>.</summary>
        public ImportOutcome(Profile profile, IList<ParseWarning> warnings)
        {
            Profile = profile;
            // A null warning list becomes an empty one so callers can enumerate Warnings without a
            // null check.
            Warnings = warnings ?? new List<ParseWarning>();
            Code = ErrorCode.None;
        }

        /// <summary>Creates a new <see cref="ImportOutcome"/>.</summary>
        public ImportOutcome(int lineNumber, ErrorCode code)
        {
            // This form records a refused line and leaves Profile null, which is what makes
            // Succeeded false.
            LineNumber = lineNumber;
            Code = code;
            Warnings = new List<ParseWarning>();
        }

        /// <summary>The imported profile, or null when the link was rejected.</summary>
        public Profile Profile { get; private set; }

        /// <summary>The one-based line the link came from, for a batch.</summary>
        public int LineNumber { get; set; }

        /// <summary>The failure code, or <see cref="ErrorCode.None"/>.</summary>
        public ErrorCode Code { get; private set; }

        /// <summary>What the importer relaxed rather than refused.</summary>
        public IList<ParseWarning> Warnings { get; private set; }

        /// <summary>Whether the link was already in the catalog and was left alone.</summary>
        public bool Duplicate { get; set; }

        /// <summary>Whether the link became a profile. A duplicate does.</summary>
        public bool Succeeded
        {
            get { return Profile != null; }
        }
    }

    /// <summary>The outcomes of an import, one per link, in order.</summary>
    public sealed class ImportResult
    {
        /// <summary>Creates a new <see cref="ImportResult"/>.</summary>
        public ImportResult()
        {
            Outcomes = new List<ImportOutcome>();
        }

        /// <summary>The outcome of each link.</summary>
        public IList<ImportOutcome> Outcomes { get; private set; }

        /// <summary>The number of links that became new profiles.</summary>
        public int Imported
        {
            get
            {
                var count = 0;
                foreach (var outcome in Outcomes)
                {
                    // A duplicate counts as succeeded but not as imported, so Imported plus
                    // Duplicates covers every successful link and Rejected covers the rest.
                    if (outcome.Succeeded && !outcome.Duplicate)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>The number of links that were refused.</summary>
        public int Rejected
        {
            get
            {
                var count = 0;
                foreach (var outcome in Outcomes)
                {
                    if (!outcome.Succeeded)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>The number of links that were already in the catalog.</summary>
        public int Duplicates
        {
            get
            {
                var count = 0;
                foreach (var outcome in Outcomes)
                {
                    // Duplicate is not checked against Succeeded here; it counts whatever outcomes
                    // have the flag set.
                    if (outcome.Duplicate)
                    {
                        count++;
                    }
                }

                return count;
            }
        }
    }
}
