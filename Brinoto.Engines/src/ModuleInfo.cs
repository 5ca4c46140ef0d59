/*
 * Records, as a compile-time constant, what this assembly provides.
 */
namespace Brinoto.Engines
{
    internal static class ModuleInfo
    {
        internal const string Purpose = "Engine abstraction over Xray-core and sing-box.";
    }
}
