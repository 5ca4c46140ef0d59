namespace Brinoto.Core.Compatibility
{
    /// <summary>A processor architecture, of the operating system or of the running process.</summary>
    public enum SystemArchitecture
    {
        /// <summary>Not read, or not one of the architectures below.</summary>
        Unknown,

        /// <summary>32-bit x86.</summary>
        X86,

        /// <summary>64-bit x86 (AMD64).</summary>
        X64,

        /// <summary>64-bit ARM.</summary>
        Arm64
    }
}
