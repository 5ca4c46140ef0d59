namespace Brinoto.Core.Environment.Prerequisites
{
    /// <summary>A prerequisite the product checks for before it connects.</summary>
    public enum PrerequisiteId
    {
        /// <summary>Windows 7 Service Pack 1.</summary>
        WindowsServicePack,

        /// <summary>The .NET Framework 4.8.</summary>
        DotNetFramework48,

        /// <summary>SHA-2 code signing support on Windows 7.</summary>
        Sha2CodeSigningSupport,

        /// <summary>The Windows 7 convenience rollup.</summary>
        ConvenienceRollup
    }
}
