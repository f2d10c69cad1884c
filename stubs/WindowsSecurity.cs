// Stand-in for the Windows account and access-control calls that Mono leaves unimplemented
// (WindowsIdentity.GetCurrent().User throws NotImplementedException, Directory.SetAccessControl
// throws PlatformNotSupportedException). The library compiles this file only when it is not built
// on Windows; there the framework's own classes are used. Types declared here win over the
// framework's of the same name inside the library.
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace System.Security.Principal
{
    internal sealed class WindowsIdentity
    {
        [DllImport("libc")] private static extern uint getuid();
        internal readonly uint Uid;
        private WindowsIdentity(uint uid) { Uid=uid; }
        internal static WindowsIdentity GetCurrent() { return new WindowsIdentity(getuid()); }
        // The Unix user's SID, S-1-22-1-<uid>.
        internal SecurityIdentifier User { get { return new SecurityIdentifier("S-1-22-1-"+Uid); } }
    }

    internal sealed class WindowsPrincipal
    {
        private readonly WindowsIdentity identity;
        internal WindowsPrincipal(WindowsIdentity identity) { this.identity=identity; }
        // Like Mono, root counts as an administrator.
        internal bool IsInRole(WindowsBuiltInRole role) { return role==WindowsBuiltInRole.Administrator && identity.Uid==0; }
    }
}

namespace System.IO
{
    internal static class Directory
    {
        internal static void CreateDirectory(string path) { new DirectoryInfo(path).Create(); }
        // Unix has no such rules here: the folder keeps its permissions.
        internal static void SetAccessControl(string path, DirectorySecurity security) { }
    }
}
