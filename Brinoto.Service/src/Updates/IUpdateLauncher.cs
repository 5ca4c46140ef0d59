using Brinoto.Core.Errors;
using Brinoto.Platform.Updates;

namespace Brinoto.Service.Updates
{
    /// <summary>Starts the installation of a prepared update.</summary>
    public interface IUpdateLauncher
    {
        /// <summary>The directory the product is installed in.</summary>
        string InstallDirectory { get; }

        /// <summary>The path of the interface executable.</summary>
        string InterfacePath { get; }

        /// <summary>Launches the installation described by the plan.</summary>
        BrinotoError Launch(UpdateInstallPlan plan, string planPath);
    }
}
