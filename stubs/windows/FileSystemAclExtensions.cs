// Stand-in for the Windows file ACL open (System.IO.FileSystemAclExtensions.Create with
// System.Security.AccessControl.FileSystemRights and FileSecurity), compiled into the launcher
// only when it is not built on Windows, where the framework's version throws. It opens a plain
// FileStream with the access the rights ask for and the share given: a file another program
// holds fails with IOException, one that may not be written with UnauthorizedAccessException.

using System.Security.AccessControl;

namespace System.Security.AccessControl
{
    /// <summary>The rights the launcher asks for when it opens a file.</summary>
    [Flags]
    internal enum FileSystemRights
    {
        Read = 1,
        Write = 2,
        Delete = 4,
    }

    /// <summary>An access control list to create a file with; only null is passed.</summary>
    internal sealed class FileSecurity
    {
    }
}

namespace System.IO
{
    internal static class FileSystemAclExtensions
    {
        /// <summary>Opens the file with the access the rights ask for. Delete needs no access of
        /// its own here: whether a file may be deleted is up to its folder.</summary>
        public static FileStream Create(this FileInfo fileInfo, FileMode mode, FileSystemRights rights,
                                        FileShare share, int bufferSize, FileOptions options,
                                        FileSecurity? fileSecurity)
        {
            FileAccess access = (rights & FileSystemRights.Write) == 0
                ? FileAccess.Read
                : (rights & FileSystemRights.Read) == 0 ? FileAccess.Write : FileAccess.ReadWrite;
            return new FileStream(fileInfo.FullName, mode, access, share, bufferSize, options);
        }
    }
}
