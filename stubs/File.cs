// Stand-in for File's access control calls, which throw under Mono. Program's name lookup finds
// this global type before System.IO's. Everyone's full control becomes the Unix mode a+rwx.
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

public static class File
{
    public static FileSecurity GetAccessControl(string path)
    {
        if (!System.IO.File.Exists(path))
        {
            throw new FileNotFoundException("No file.", path);
        }
        return new FileSecurity();
    }

    public static void SetAccessControl(string path, FileSecurity fileSecurity)
    {
        foreach (FileSystemAccessRule rule in fileSecurity.GetAccessRules(true, false, typeof(NTAccount)))
        {
            if (rule.AccessControlType == AccessControlType.Allow && rule.IdentityReference.Value == "Everyone"
                && rule.FileSystemRights.HasFlag(FileSystemRights.FullControl) && chmod(path, 0x1FF) != 0)
            {
                throw new IOException("chmod failed.");
            }
        }
    }

    [DllImport("libc")]
    private static extern int chmod(string path, int mode);
}
