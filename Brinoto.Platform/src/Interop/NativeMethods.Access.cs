using System;
using System.Runtime.InteropServices;

namespace Brinoto.Platform.Interop
{
    internal static partial class NativeMethods
    {
        internal const int NerrSuccess = 0;
        internal const int ErrorNoSuchAlias = 1376;
        internal const int ErrorMemberInAlias = 1378;
        internal const int ErrorAliasExists = 1379;
        internal const int NerrGroupNotFound = 2220;
        internal const int NerrGroupExists = 2223;

        /// <summary>LOCALGROUP_INFO_1.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct LocalGroupInfo1
        {
            public string Name;
            public string Comment;
        }

        /// <summary>LOCALGROUP_MEMBERS_INFO_0.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct LocalGroupMembersInfo0
        {
            public IntPtr Sid;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetLocalGroupAdd(string serverName, int level, ref LocalGroupInfo1 buffer, out int parameterError);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetLocalGroupDel(string serverName, string groupName);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetLocalGroupAddMembers(string serverName, string groupName, int level,
            ref LocalGroupMembersInfo0 buffer, int totalEntries);
    }
}
