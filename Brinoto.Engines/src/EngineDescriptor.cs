using System;

namespace Brinoto.Engines
{
    /// <summary>
    /// What the package manifest (ADR-020) lets the rest of the program know about one engine.
    /// The generic engine API (ADR-010) works with these, never with an engine's own types,
    /// so adding an engine cannot change it.
    /// </summary>
    public sealed class EngineDescriptor
    {
        public EngineDescriptor(
            EngineId id,
            string displayName,
            string version,
            string executableFileName,
            EngineChannel channel,
            ConfigDelivery configDelivery,
            EngineStopStrategy stopStrategy = EngineStopStrategy.Terminate)
        {
            // Empty strings are rejected as well as null, since these values are shown and used to
            // locate the executable.
            if (string.IsNullOrEmpty(displayName)) throw new ArgumentException("A display name is required.", "displayName");
            if (string.IsNullOrEmpty(version)) throw new ArgumentException("A version is required.", "version");
            if (string.IsNullOrEmpty(executableFileName)) throw new ArgumentException("An executable file name is required.", "executableFileName");

            Id = id;
            DisplayName = displayName;
            Version = version;
            ExecutableFileName = executableFileName;
            Channel = channel;
            ConfigDelivery = configDelivery;
            StopStrategy = stopStrategy;
        }

        /// <summary>
        /// How to ask the instance to stop (ADR-026). Defaults to a forced termination,
        /// which is right for an instance that holds nothing after it stops touching state.
        /// An instance that must write something on the way out says so at construction.
        /// </summary>
        public EngineStopStrategy StopStrategy { get; private set; }

        public EngineId Id { get; private set; }

        public string DisplayName { get; private set; }

        public string Version { get; private set; }

        public string ExecutableFileName { get; private set; }

        public EngineChannel Channel { get; private set; }

        public ConfigDelivery ConfigDelivery { get; private set; }

        /// <summary>
        /// The module directory name this engine is installed under (ADR-020), so a
        /// manifest's `relativePath` is resolved against it.
        /// </summary>
        public string DirectoryName
        {
            // Every identifier other than SingBox maps to "xray", so a new engine id silently
            // resolves to that directory unless this changes.
            get { return Id == EngineId.SingBox ? "sing-box" : "xray"; }
        }

        public override string ToString()
        {
            // Contains no secret, only name, version and channel.
            return DisplayName + " " + Version + " (" + Channel + ")";
        }
    }
}
