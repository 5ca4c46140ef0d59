namespace Brinoto.Core.Environment.Prerequisites
{
    /// <summary>The outcome of evaluating one <see cref="PrerequisiteId"/>.</summary>
    public enum PrerequisiteState
    {
        /// <summary>The prerequisite is present.</summary>
        Satisfied,

        /// <summary>The prerequisite is missing.</summary>
        NotSatisfied,

        /// <summary>The evidence could not be read, so presence is unknown.</summary>
        Undetermined,

        /// <summary>The prerequisite does not apply to this Windows version.</summary>
        NotApplicable
    }
}
