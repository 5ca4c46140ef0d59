using System;
using System.Runtime.Serialization;

namespace Brinoto.Engines
{
    /// <summary>
    /// The engine could not be configured from the given inputs: a platform work directory
    /// could not be determined, or the inputs were not supplied. Distinct from a compatibility
    /// refusal, which is given to the program as a result rather than thrown (ADR-011).
    /// </summary>
    [Serializable]
    public class EngineConfigurationException : Exception
    {
        public EngineConfigurationException()
        {
        }

        public EngineConfigurationException(string message)
            : base(message)
        {
        }

        public EngineConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Needed for serialization under the Serializable attribute on .NET Framework.
        /// </summary>
        protected EngineConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
