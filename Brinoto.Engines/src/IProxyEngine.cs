using Brinoto.Core.Profiles;
using Brinoto.Core.Secrets;

namespace Brinoto.Engines
{
    /// <summary>
    /// An external proxy core that can judge a plan, build its configuration and its launch arguments.
    /// </summary>
    public interface IProxyEngine
    {
        /// <summary>Static identity and launch facts.</summary>
        EngineDescriptor Descriptor { get; }

        /// <summary>What this engine implements.</summary>
        EngineCapabilities Capabilities { get; }

        /// <summary>Can this engine implement the given plan, judged against its <see cref="Capabilities"/>?</summary>
        EngineCompatibilityResult Evaluate(ConnectionPlan plan);

        /// <summary>
        /// Produce the configuration for a plan. The document is a <see cref="Secret"/> because it carries
        /// the profile's credentials.
        /// </summary>
        /// <exception cref="EngineConfigurationException">The plan cannot be carried by this engine shape.</exception>
        EngineConfigDocument BuildConfiguration(ConnectionPlan plan);

        /// <summary>
        /// The command-line arguments. The path is used only when the configuration is delivered as a file.
        /// </summary>
        string[] BuildArguments(string configFilePath);
    }
}
