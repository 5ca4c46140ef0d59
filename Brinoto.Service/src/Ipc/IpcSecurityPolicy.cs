using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Brinoto.Platform.Access;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Decides which Windows accounts may talk to the service, and builds the
    /// <see cref="PipeSecurity"/> that enforces it at the pipe itself.
    ///
    /// <para>The boundary is the pipe's ACL, not a check in user space: a peer that is
    /// refused by the ACL never gets a handle, so there is no window in which it can
    /// send a message the service would have to classify as hostile.</para>
    /// </summary>
    public sealed class IpcSecurityPolicy
    {
        public const string UsersGroupName = "Brinoto Users";

        private readonly List<SecurityIdentifier> _allowed;

        private IpcSecurityPolicy(IList<SecurityIdentifier> allowed, bool usersGroupResolved)
            : this(allowed, usersGroupResolved, 0)
        {
        }

        private IpcSecurityPolicy(
            IList<SecurityIdentifier> allowed, bool usersGroupResolved, int recordedAccounts)
        {
            // The list is copied so later changes to the caller's list cannot alter the policy.
            _allowed = new List<SecurityIdentifier>(allowed);
            UsersGroupResolved = usersGroupResolved;
            RecordedAccounts = recordedAccounts;
        }

        /// <summary>
        /// How many extra identities came from the enrollment record rather than from
        /// a group membership.
        /// </summary>
        public int RecordedAccounts { get; private set; }

        public bool UsersGroupResolved { get; private set; }

        public IList<SecurityIdentifier> AllowedIdentities
        {
            get { return new List<SecurityIdentifier>(_allowed); }
        }

        /// <summary>
        /// The policy for this machine: SYSTEM and the local Administrators group,
        /// plus the <c>Brinoto Users</c> local group when its SID can be resolved,
        /// plus any accounts the enrollment record lists. The group is never created here.
        /// </summary>
        public static IpcSecurityPolicy CreateDefault()
        {
            // The default policy reads recorded accounts from the service's data root.
            return CreateDefault(ServicePaths.DataRoot);
        }

        public static IpcSecurityPolicy CreateDefault(string dataRoot)
        {
            var allowed = new List<SecurityIdentifier>
            {
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
            };

            var usersGroupResolved = false;
            var usersGroup = TryResolveLocalGroup(UsersGroupName);
            if (usersGroup != null)
            {
                allowed.Add(usersGroup);
                usersGroupResolved = true;
            }

            // Whatever the enrollment command recorded. Without this an enrolled user
            // could still be refused at the pipe, because the pipe's ACL would be built
            // from the group alone.
            var recordedCount = 0;
            foreach (var identity in ReadRecordedAccounts(dataRoot))
            {
                // Duplicates are skipped, so RecordedAccounts counts only identities the group and
                // built-ins did not already cover.
                if (!allowed.Contains(identity))
                {
                    allowed.Add(identity);
                    recordedCount++;
                }
            }

            return new IpcSecurityPolicy(allowed, usersGroupResolved, recordedCount);
        }

        private static IList<SecurityIdentifier> ReadRecordedAccounts(string dataRoot)
        {
            // With no data root there are no recorded accounts; the policy is the built-ins plus
            // the group.
            if (string.IsNullOrEmpty(dataRoot))
            {
                return new List<SecurityIdentifier>(0);
            }
            try
            {
                return new AuthorizedUserStore(AuthorizedUserStore.PathUnder(dataRoot)).Read();
            }
            catch (System.ArgumentException)
            {
                // A bad path counts as no recorded accounts, so the policy still builds with the
                // built-in identities.
                return new List<SecurityIdentifier>(0);
            }
        }

        /// <summary>
        /// A policy for exactly the given identities and nothing else, so that it does
        /// not depend on a group existing on the host.
        /// </summary>
        public static IpcSecurityPolicy CreateForIdentities(params SecurityIdentifier[] identities)
        {
            if (identities == null || identities.Length == 0)
            {
                // An empty list is refused because the pipe would then allow only SYSTEM.
                throw new System.ArgumentException("At least one identity is required.", "identities");
            }
            return new IpcSecurityPolicy(identities, false);
        }

        public static IpcSecurityPolicy CreateForCurrentUser()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                // The user SID can be null for some tokens, and a policy without an identity is
                // refused.
                if (identity.User == null)
                {
                    throw new System.InvalidOperationException("The current identity has no user SID.");
                }
                return CreateForIdentities(identity.User);
            }
        }

        /// <summary>
        /// Builds the ACL: an allow rule per identity for two-way traffic, and full
        /// control for SYSTEM so the service can always re-create or tear down its own
        /// listening endpoint. No deny rules are used — the allow list is the whole
        /// policy, so there is nothing for a deny to add.
        /// </summary>
        public PipeSecurity CreatePipeSecurity()
        {
            var security = new PipeSecurity();

            // Each allowed identity gets read/write, but it does not get instance-creation,
            // change-permissions or ownership rights.
            foreach (var identity in _allowed)
            {
                security.AddAccessRule(new PipeAccessRule(
                    identity,
                    PipeAccessRights.ReadData
                        | PipeAccessRights.WriteData
                        | PipeAccessRights.ReadAttributes
                        | PipeAccessRights.WriteAttributes
                        | PipeAccessRights.ReadExtendedAttributes
                        | PipeAccessRights.WriteExtendedAttributes
                        | PipeAccessRights.ReadPermissions,
                    AccessControlType.Allow));
            }

            // SYSTEM is added even when it is already in the allowed list, so it always has full
            // control over the pipe.
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));

            // The account the service runs under may create further instances of its own pipe.
            using (var current = WindowsIdentity.GetCurrent())
            {
                if (current.User != null)
                {
                    security.AddAccessRule(new PipeAccessRule(
                        current.User,
                        PipeAccessRights.CreateNewInstance,
                        AccessControlType.Allow));
                }
            }

            return security;
        }

        /// <summary>
        /// True when the client's token belongs to an allowed identity — either the
        /// user account itself or a member of an allowed group, as listed in the
        /// token's groups.
        /// </summary>
        public bool IsAuthorized(WindowsIdentity identity)
        {
            if (identity == null)
            {
                return false;
            }
            // The user SID is checked first, so a directly listed account passes without walking
            // its groups.
            if (identity.User != null && _allowed.Contains(identity.User))
            {
                return true;
            }
            var groups = identity.Groups;
            if (groups == null)
            {
                return false;
            }
            // Group SIDs from the client's token let members of Administrators or the users group
            // through without being listed one by one.
            foreach (var group in groups)
            {
                var sid = group as SecurityIdentifier;
                if (sid != null && _allowed.Contains(sid))
                {
                    return true;
                }
            }
            return false;
        }

        private static SecurityIdentifier TryResolveLocalGroup(string groupName)
        {
            try
            {
                // The group is looked up as a local group on this machine, so a domain group with
                // the same name does not match.
                var account = new NTAccount(System.Environment.MachineName, groupName);
                return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
            catch (System.SystemException)
            {
                return null;
            }
        }
    }
}
