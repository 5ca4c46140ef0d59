namespace Brinoto.Core.Network
{
    /// <summary>How far one step of a network transaction has got.</summary>
    public enum StepProgress
    {
        /// <summary>Recorded in the intent, not started.</summary>
        Pending = 0,

        /// <summary>Applying was started; whether it took is unknown.</summary>
        ApplyStarted = 1,

        /// <summary>Applied, and the result observed.</summary>
        Applied = 2,

        /// <summary>Applying definitely failed.</summary>
        ApplyFailed = 3,

        /// <summary>Putting back was started; whether it took is unknown.</summary>
        RevertStarted = 4,

        /// <summary>The prior state is back.</summary>
        Reverted = 5,

        /// <summary>The state was changed from outside and left alone.</summary>
        RevertConflict = 6,

        /// <summary>The state could not be read, so nothing was overwritten.</summary>
        RevertUndetermined = 7,

        /// <summary>Putting back failed.</summary>
        RevertFailed = 8
    }
}
