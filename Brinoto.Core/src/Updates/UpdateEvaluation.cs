using Brinoto.Core.Errors;

namespace Brinoto.Core.Updates
{
    /// <summary>
    /// The outcome of <see cref="UpdateReleasePolicy.Evaluate"/>.
    /// </summary>
    public sealed class UpdateEvaluation
    {
        internal UpdateEvaluation(UpdateEvaluationKind kind, UpdateOffer offer, BrinotoError error)
        {
            Kind = kind;
            Offer = offer;
            Error = error;
        }

        public UpdateEvaluationKind Kind { get; private set; }

        /// <summary>The verified release, set only when <see cref="Kind"/> is Available.</summary>
        public UpdateOffer Offer { get; private set; }

        /// <summary>Why the manifest was refused, set only when <see cref="Kind"/> is Refused.</summary>
        public BrinotoError Error { get; private set; }
    }
}
