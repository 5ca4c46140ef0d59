namespace Brinoto.Core.Connection
{
    /// <summary>The state of one part of a connection, as the connected invariant reads it.</summary>
    /// <remarks>
    /// The numbers are those of the contract's <c>SubsystemReport</c>, which the status report is
    /// given by number.
    /// </remarks>
    public enum SubsystemState
    {
        /// <summary>The part is not there, or not needed.</summary>
        Absent = 0,

        /// <summary>The part is being brought up.</summary>
        Starting = 1,

        /// <summary>The part is up and proved.</summary>
        Healthy = 2,

        /// <summary>The part works, but not fully as intended.</summary>
        Impaired = 3,

        /// <summary>The part has failed.</summary>
        Failed = 4,

        /// <summary>The part's state could not be read.</summary>
        Unknown = 5
    }
}
