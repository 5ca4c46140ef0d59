using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Brinoto.Platform.Interop;

namespace Brinoto.Platform.Access
{
    /// <summary>
    /// Local groups of this machine through the NetLocalGroup functions. Every call needs
    /// administrative rights; a refusal is a <see cref="PlatformQueryException"/>.
    /// </summary>
    public static class LocalGroupManager
    {
        public static GroupChange EnsureGroup(string name, string description)
        {
            RequireName(name);

            NativeMethods.LocalGroupInfo1 info = new NativeMethods.LocalGroupInfo1();
            info.Name = name;
            info.Comment = description ?? string.Empty;
            int parameterError;
            int status = NativeMethods.NetLocalGroupAdd(null, 1, ref info, out parameterError);
            if (status == NativeMethods.NerrSuccess)
            {
                return GroupChange.Created;
            }

            if (status == NativeMethods.ErrorAliasExists || status == NativeMethods.NerrGroupExists)
            {
                return GroupChange.Unchanged;
            }

            throw Refused("The local group '" + name + "' could not be created", status);
        }

        public static GroupChange RemoveGroup(string name)
        {
            RequireName(name);

            int status = NativeMethods.NetLocalGroupDel(null, name);
            if (status == NativeMethods.NerrSuccess)
            {
                return GroupChange.Removed;
            }

            if (status == NativeMethods.ErrorNoSuchAlias || status == NativeMethods.NerrGroupNotFound)
            {
                return GroupChange.Unchanged;
            }

            throw Refused("The local group '" + name + "' could not be removed", status);
        }

        /// <summary>Adds the account to the group; an account that is already a member is left as it is.</summary>
        public static void AddMember(string group, SecurityIdentifier member)
        {
            RequireName(group);
            if (member == null)
            {
                throw new ArgumentNullException("member");
            }

            byte[] sid = new byte[member.BinaryLength];
            member.GetBinaryForm(sid, 0);
            GCHandle pinned = GCHandle.Alloc(sid, GCHandleType.Pinned);
            try
            {
                NativeMethods.LocalGroupMembersInfo0 info = new NativeMethods.LocalGroupMembersInfo0();
                info.Sid = pinned.AddrOfPinnedObject();
                int status = NativeMethods.NetLocalGroupAddMembers(null, group, 0, ref info, 1);
                if (status != NativeMethods.NerrSuccess && status != NativeMethods.ErrorMemberInAlias)
                {
                    throw Refused("An account could not be added to the local group '" + group + "'", status);
                }
            }
            finally
            {
                pinned.Free();
            }
        }

        private static PlatformQueryException Refused(string what, int status)
        {
            Win32Exception cause = new Win32Exception(status);
            return new PlatformQueryException(what + ": " + cause.Message, cause);
        }

        private static void RequireName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A group name is required.", "name");
            }
        }
    }
}
