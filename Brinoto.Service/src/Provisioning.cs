/*
 * Carries out the machine setup the installer runs and the cleanup the uninstaller runs,
 * collecting the outcome in a ProvisioningReport of flags, counts and readable lines. Provision
 * restricts the data directory, ensures the "Brinoto Users" group exists, reapplies the service's
 * description and restart policy, then adds the signed-in accounts to the group and to an
 * authorized-user store under the data directory. Deprovision removes the group, then sign-in
 * entries and uninstall preference keys for loaded user profiles, and leaves the data directory
 * alone. Group and service manager failures are caught as PlatformQueryException and become
 * WARNING lines, so one failed step does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.ServiceProcess;
using Brinoto.Platform.Secrets;

namespace Brinoto.Service
{
    /// <summary>
    /// What provisioning managed to do.
    /// </summary>
    public sealed class ProvisioningReport
    {
        /// <summary>
        /// Lines is created here and has a private setter, so it is never null and the provisioning
        /// steps can append to it directly.
        /// </summary>
        public ProvisioningReport()
        {
            Lines = new List<string>();
        }

        /// <summary>
        /// DataRootProtected mirrors the bool from SecureDirectory.EnsureCreated. GroupPresent is
        /// set only when ensuring the group did not throw, whether the group was created or already
        /// existed.
        /// </summary>
        public bool DataRootProtected { get; set; }
        public bool GroupPresent { get; set; }
        /// <summary>
        /// AccountsRecorded counts only successful store additions. The two removal counts are
        /// filled only by Deprovision.
        /// </summary>
        public int AccountsRecorded { get; set; }
        public int StartupEntriesRemoved { get; set; }
        public int PreferenceKeysRemoved { get; set; }
        public IList<string> Lines { get; private set; }
    }

    /// <summary>
    /// Registry and filesystem provisioning, run by the installer and the
    /// uninstaller.
    ///
    /// <para>Failures are reported as lines rather than thrown.</para>
    /// </summary>
    public static class Provisioning
    {
        /// <summary>
        /// Description passed when the local group is ensured during Provision.
        /// </summary>
        public const string GroupDescription =
            "Members may use the Brinoto client. Membership grants no privilege "
            + "beyond permission to talk to the Brinoto service.";

        /// <summary>Run by the installer.</summary>
        public static ProvisioningReport Provision()
        {
            var report = new ProvisioningReport();

            // The data directory is handled first, and a failure comes back as false rather than
            // an exception, so provisioning continues with a warning line.
            bool root = SecureDirectory.EnsureCreated(ServicePaths.DataRoot);
            report.DataRootProtected = root;
            report.Lines.Add(root
                ? "The data directory is restricted to SYSTEM and Administrators."
                : "WARNING: the data directory could not be restricted.");

            try
            {
                // The group name is written as the same literal here, in Deprovision and in
                // RecordSignedInAccounts, so renaming the group means changing all three.
                Brinoto.Platform.Access.GroupChange change =
                    Brinoto.Platform.Access.LocalGroupManager.EnsureGroup(
                        "Brinoto Users",
                        GroupDescription);
                report.GroupPresent = true;
                report.Lines.Add(change == Brinoto.Platform.Access.GroupChange.Created
                    ? "Created the Brinoto Users group."
                    : "The Brinoto Users group already existed.");
            }
            catch (Brinoto.Platform.PlatformQueryException ex)
            {
                report.Lines.Add("WARNING: the group could not be created: " + ex.Message);
            }

            // Recording accounts comes last because it adds members to the group ensured above. If
            // ensuring the group failed, each member addition can still fail and produce its own
            // warning line.
            ConfigureRegisteredService(report);

            RecordSignedInAccounts(report);
            return report;
        }

        /// <summary>
        /// Applies the restart policy and the description through the SCM,
        /// reporting rather than aborting.
        /// </summary>
        private static void ConfigureRegisteredService(ProvisioningReport report)
        {
            try
            {
                // These are the same name, display name, executable path and description that
                // Program uses for install, but they are passed to Configure instead of Install.
                var options = new Brinoto.Platform.ServiceControl.ServiceInstallOptions(
                    ServicePaths.ServiceName,
                    ServicePaths.DisplayName,
                    ServicePaths.ExecutablePath)
                {
                    Description = ServicePaths.Description
                };

                var manager = new Brinoto.Platform.ServiceControl.WindowsServiceControlManager();
                manager.Configure(options);
                report.Lines.Add("Applied the service description and restart policy.");
            }
            catch (Brinoto.Platform.PlatformQueryException ex)
            {
                report.Lines.Add("WARNING: the service restart policy could not be applied: " + ex.Message);
            }
        }

        /// <summary>Run by the uninstaller.</summary>
        public static ProvisioningReport Deprovision()
        {
            var report = new ProvisioningReport();

            try
            {
                Brinoto.Platform.Access.GroupChange change =
                    Brinoto.Platform.Access.LocalGroupManager.RemoveGroup(
                        "Brinoto Users");
                // Any result other than Removed is worded as the group not being present.
                report.Lines.Add(change == Brinoto.Platform.Access.GroupChange.Removed
                    ? "Removed the Brinoto Users group."
                    : "The Brinoto Users group was not present.");
            }
            catch (Brinoto.Platform.PlatformQueryException ex)
            {
                report.Lines.Add("WARNING: the group could not be removed: " + ex.Message);
            }

            // Sign-in entries are removed unconditionally.
            int removed = Brinoto.Platform.Access.StartupEntries.RemoveForLoadedUsers();
            // Unlike the group removal, this call and the preference removal below are not wrapped
            // in a catch, so an exception from either ends Deprovision and reaches the caller.
            report.StartupEntriesRemoved = removed;
            // For example, with 2 entries removed the line reads "Removed 2 sign-in entry(ies)
            // that pointed at Brinoto." Numbers are formatted with the invariant culture.
            report.Lines.Add(removed == 0
                ? "No sign-in entry was left pointing at Brinoto."
                : "Removed " + removed.ToString(CultureInfo.InvariantCulture)
                  + " sign-in entry(ies) that pointed at Brinoto.");

            int prefsRemoved = Brinoto.Platform.Access.UninstallPreference.RemoveForLoadedUsers();
            report.PreferenceKeysRemoved = prefsRemoved;
            // The preference line is added only when something was removed, so zero leaves no line
            // in the report.
            if (prefsRemoved > 0)
            {
                report.Lines.Add("Removed " + prefsRemoved.ToString(CultureInfo.InvariantCulture)
                                 + " user preference key(s).");
            }

            return report;
        }

        /// <summary>
        /// Adds every signed-in account to the group, and records them.
        /// Recording is what makes the client work in that same session.
        /// </summary>
        private static void RecordSignedInAccounts(ProvisioningReport report)
        {
            IList<SecurityIdentifier> users = Brinoto.Platform.Access.InteractiveUsers.Active();
            // With nobody signed in, the message depends on whether the process runs as
            // LocalSystem, and the method returns before any store is opened.
            if (users.Count == 0)
            {
                using (WindowsIdentity current = WindowsIdentity.GetCurrent())
                {
                    bool runningAsSystem = current != null && current.IsSystem;
                    report.Lines.Add(runningAsSystem
                        ? "Nobody is signed in, so no account was recorded. "
                          + "Add users to the group and they will be admitted at their next sign-in."
                        : "No account was recorded: reading a signed-in session needs "
                          + "LocalSystem, which is how the installer runs this. Nothing is wrong with the machine.");
                }

                return;
            }

            // One store, at the path under the data directory, serves every account in the loop.
            var store = new Brinoto.Platform.Access.AuthorizedUserStore(
                Brinoto.Platform.Access.AuthorizedUserStore.PathUnder(ServicePaths.DataRoot));

            foreach (SecurityIdentifier sid in users)
            {
                // Group membership and the store entry are attempted independently, so a failed
                // group addition still lets the account be recorded, and the reverse.
                try
                {
                    Brinoto.Platform.Access.LocalGroupManager.AddMember(
                        "Brinoto Users", sid);
                }
                catch (Brinoto.Platform.PlatformQueryException ex)
                {
                    report.Lines.Add("WARNING: an account could not be added to the group: " + ex.Message);
                }

                try
                {
                    // An ArgumentException from the store is dropped with no line and no count.
                    store.Add(sid);
                    report.AccountsRecorded++;
                }
                catch (Brinoto.Platform.PlatformQueryException ex)
                {
                    report.Lines.Add("WARNING: an account could not be recorded: " + ex.Message);
                }
                catch (ArgumentException)
                {
                    // Not an account SID.
                }
            }

            // For example, three accounts where one store addition throws produce "Recorded 2
            // signed-in account(s)...". A failed group addition does not lower the count.
            report.Lines.Add("Recorded " + report.AccountsRecorded.ToString(CultureInfo.InvariantCulture)
                             + " signed-in account(s), so the client works in this session without signing out.");
        }
    }
}
