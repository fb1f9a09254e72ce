/*
 * Runs one setup action chosen by a command-line switch, returning 0 when the action finishes and
 * -1 otherwise through the process exit code. The first argument picks the action and the second
 * names its target: an assembly path, a file, a service name or an executable path. The actions
 * cover the global assembly cache and COM registration through Publish, file access rules, native
 * images through ngen.exe, embedded installer classes, Windows services, and ending running
 * processes. Any exception, including a missing argument, is swallowed so the caller only sees the
 * exit code.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.EnterpriseServices.Internal;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text;

namespace MelneTo.Common.SetupUtility
{
    class Program
    {
        /// <summary>
        /// Fills the buffer with the directory of the loaded runtime, which is used to find the
        /// ngen.exe that belongs to that runtime.
        /// </summary>
        [DllImport("mscoree.dll")]
        private static extern int GetCORSystemDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pbuffer, int cchBuffer, ref int dwlength);

        static void Main(string[] args)
        {
            // Starts at -1 and is set to 0 only after an action completes, so unknown switches and
            // every swallowed exception leave -1.
            int exitCode = -1;
            try
            {
                Publish publish = new Publish();

                // Only the switch is lowered, so switches match in any case while args[1] is
                // passed on unchanged; a missing args[0] or args[1] throws and ends in the outer
                // catch.
                switch (args[0].ToLower())
                {
                    #region "All available switch statements"

                    case "/gacinstall":

                        publish.GacInstall(args[1]);
                        exitCode = 0;
                        break;

                    case "/gacremove":

                        publish.GacRemove(args[1]);
                        exitCode = 0;
                        break;

                    case "/registerassembly":

                        publish.RegisterAssembly(args[1]);
                        exitCode = 0;
                        break;

                    case "/unregisterassembly":

                        publish.UnRegisterAssembly(args[1]);
                        exitCode = 0;
                        break;

                    case "/allowfullaccess":

                        FileSecurity fileSecurity = File.GetAccessControl(args[1]);
                        // Adds an allow rule granting the account name "Everyone" full control;
                        // the rule only takes effect once the modified security object is written
                        // back on the next step.
                        fileSecurity.AddAccessRule(new FileSystemAccessRule("Everyone",
                                                    FileSystemRights.FullControl, AccessControlType.Allow));
                        File.SetAccessControl(args[1], fileSecurity);
                        exitCode = 0;
                        break;

                    case "/nativeimageinstall":

                        // Determine the runtime folder.
                        StringBuilder sb = new StringBuilder(1024);
                        int length = 0;
                        // The returned length is not used; the buffer contents are read as a
                        // string and ngen.exe is appended directly to it.
                        GetCORSystemDirectory(sb, sb.Capacity, ref length);

                        ProcessStartInfo pe = new ProcessStartInfo(sb.ToString() + "ngen.exe");
                        // Quotes are removed from the path before it is wrapped in quotes, so the
                        // path stays a single argument to ngen.
                        pe.Arguments = "install \"" + args[1].Replace("\"", "") + "\" /nologo /silent";
                        pe.WindowStyle = ProcessWindowStyle.Hidden;
                        pe.UseShellExecute = false;
                        pe.CreateNoWindow = true;
                        Process pr = Process.Start(pe);
                        // Waits so the utility exits only after ngen finishes, but ngen's own exit
                        // code is not checked, so 0 is returned even if ngen failed.
                        pr.WaitForExit();
                        exitCode = 0;
                        break;

                    case "/nativeimageremove":

                        // Determine the runtime folder.
                        StringBuilder sb2 = new StringBuilder(1024);
                        int length2 = 0;
                        GetCORSystemDirectory(sb2, sb2.Capacity, ref length2);

                        ProcessStartInfo pe2 = new ProcessStartInfo(sb2.ToString() + "ngen.exe");
                        pe2.Arguments = "uninstall \"" + args[1].Replace("\"", "") + "\" /nologo /silent";
                        pe2.WindowStyle = ProcessWindowStyle.Hidden;
                        pe2.UseShellExecute = false;
                        pe2.CreateNoWindow = true;
                        Process pr2 = Process.Start(pe2);
                        pr2.WaitForExit();
                        exitCode = 0;
                        break;

                    case "/runembeddedinstaller":

                        try
                        {
                            // The same state table is passed to Install, Commit and Rollback so a
                            // rollback can see what the install step recorded.
                            Hashtable mySavedState = new Hashtable();
                            AssemblyInstaller installer = new AssemblyInstaller(args[1], null);
                            try
                            {
                                installer.UseNewContext = true;
                                installer.Install(mySavedState);
                                installer.Commit(mySavedState);
                                exitCode = 0;
                            }
                            catch
                            {
                                // After a rollback exitCode stays -1; the enclosing catch also
                                // absorbs failures of the constructor or of Rollback itself.
                                installer.Rollback(mySavedState);
                            }
                        }
                        catch
                        {
                        }

                        break;

                    case "/runembeddeduninstaller":

                        try
                        {
                            Hashtable mySavedState2 = new Hashtable();
                            AssemblyInstaller installer2 = new AssemblyInstaller(args[1], null);
                            installer2.UseNewContext = true;
                            // Uninstall starts with an empty state table rather than state saved
                            // by an earlier install.
                            installer2.Uninstall(mySavedState2);
                            exitCode = 0;
                        }
                        catch
                        {
                        }

                        break;

                    case "/startservice":

                        try
                        {
                            ServiceController serviceController = new ServiceController();
                            // "." refers to the local machine.
                            serviceController.MachineName = ".";
                            serviceController.ServiceName = args[1];
                            // Start and Stop only send the request and do not wait for the service
                            // to reach the new state, so 0 means the request was accepted.
                            serviceController.Start();
                            exitCode = 0;
                        }
                        catch
                        {
                        }

                        break;

                    case "/stopservice":

                        try
                        {
                            ServiceController serviceController = new ServiceController();
                            serviceController.MachineName = ".";
                            serviceController.ServiceName = args[1];
                            serviceController.Stop();
                            exitCode = 0;
                        }
                        catch
                        {
                        }

                        break;

                    case "/stopapplication":

                        try
                        {
                            String fullPath = "";
                            Process[] processes = Process.GetProcesses();
                            foreach (Process process in processes)
                            {
                                try
                                {
                                    // Reading MainModule can throw for processes this utility
                                    // cannot inspect; those get an empty path so they do not match
                                    // a real target path.
                                    fullPath = process.MainModule.FileName;
                                }
                                catch
                                {
                                    fullPath = "";
                                }
                                try
                                {
                                    // Normalizes the module path so it can be compared with
                                    // args[1]; args[1] itself is not normalized, so callers should
                                    // pass a full path.
                                    fullPath = Path.GetFullPath(fullPath);
                                }
                                catch
                                {
                                    fullPath = "";
                                }
                                // The comparison ignores case, so a path differing from the target
                                // only in letter case still matches.
                                if (String.Compare(args[1], fullPath, true) == 0)
                                {
                                    // If Kill throws, the remaining processes are not examined and
                                    // the exit code stays -1.
                                    process.Kill();
                                }
                            }
                            exitCode = 0;
                        }
                        catch
                        {
                        }

                        break;
                    #endregion
                }
            }
            catch
            {
            }
            // Ends the process explicitly with the computed code so the calling setup program can
            // test the result.
            Environment.Exit(exitCode);
        }
    }
}
