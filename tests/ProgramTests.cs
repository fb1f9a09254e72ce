/*
 * Checks SetupUtility.exe from outside, one switch per test. Each test starts the program under
 * mono through Run and reads only its exit code: 0 for success, Failed for an error. Each test
 * then checks the side effects with other tools: gacutil's listing, Mono's registry, stat, pgrep,
 * whether files exist, and a log written by Sample's installer. Work that changes the GAC, the
 * registry or the environment is undone in finally blocks or at the end of the test, so the next
 * test starts clean.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // Main ends in Environment.Exit, so each test runs SetupUtility.exe. One class, which xunit runs
    // one test at a time, as the tests share the GAC, the registry and the environment.
    public class ProgramTests
    {
        // The exit code -1, as a Unix process reports it.
        private const int Failed = 255;

        /// <summary>
        /// The test output folder, where SetupUtility.exe and Sample.dll must sit beside the test
        /// assembly.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string SamplePath = Path.Combine(Folder, "Sample.dll");

        // Output stays unread: a service that it starts would hold a pipe open.
        private static int Run(params string[] args)
        {
            // Only the program's path is quoted, and the other arguments are joined with single
            // spaces, so each argument passed in must be free of spaces.
            string arguments = "\"" + Path.Combine(Folder, "SetupUtility.exe") + "\" " + string.Join(" ", args);
            Process process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false });
            process.WaitForExit();
            return process.ExitCode;
        }

        private static string Output(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            // ReadToEnd returns once the program closes its output, so no WaitForExit is needed
            // before the text is used.
            return Process.Start(start).StandardOutput.ReadToEnd();
        }

        // A copy at a path that no other process shares.
        private static string TempCopy(string file)
        {
            // GetTempFileName creates an empty file, and Copy with overwrite set to true replaces
            // it.
            string copy = Path.GetTempFileName();
            System.IO.File.Copy(file, copy, true);
            return copy;
        }

        [Fact]
        public void MissingOrUnknownSwitchOrArgumentExitsFailed()
        {
            // Three failures: no arguments at all, a switch that does not exist, and a known
            // switch that has no path after it.
            Assert.Equal(Failed, Run());
            Assert.Equal(Failed, Run("/nosuchswitch", SamplePath));
            Assert.Equal(Failed, Run("/gacinstall"));
        }

        [Fact]
        public void GacInstallAndRemove()
        {
            try
            {
                // The switch is written /GacInstall here and /gacremove below, so the program must
                // match switches without regard to case.
                Assert.Equal(0, Run("/GacInstall", SamplePath));
                Assert.Contains("Sample, Version=", Output("gacutil", "-l Sample"));
            }
            finally
            {
                // Removal sits in finally so that a failed check still leaves the GAC without
                // Sample, and the check after the block proves that removal worked.
                Assert.Equal(0, Run("/gacremove", SamplePath));
            }
            Assert.DoesNotContain("Sample, Version=", Output("gacutil", "-l Sample"));
            // gacutil refuses the test assembly, and that refusal must come back as the Failed
            // exit code.
            Assert.Equal(Failed, Run("/gacinstall", typeof(ProgramTests).Assembly.Location));
        }

        [Fact]
        public void RegisterAndUnregisterAssembly()
        {
            // The same GUID as Sample.ComClass, in braces and upper case, which is how the
            // registration writes a CLSID key.
            const string Clsid = "{5B1C4A8E-2F0D-4C1B-9E7A-3D6F8A0B1C2D}";
            try
            {
                Assert.Equal(0, Run("/registerassembly", SamplePath));
                // Keys that are read are closed, else Mono shows them here after they are deleted.
                using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Clsid + @"\InprocServer32"))
                using (RegistryKey progId = Registry.ClassesRoot.OpenSubKey(@"Sample.ComClass\CLSID"))
                {
                    Assert.Equal("Sample.ComClass", server.GetValue("Class"));
                    // The ProgID key's default value must point back to the class's CLSID.
                    Assert.Equal(Clsid, progId.GetValue(""));
                }
                // A class that is ComVisible(false) by its own attribute stays out.
                Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\{7E2D5B9F-3A1E-4D2C-8F6B-4E7A9B1C2D3E}"));
            }
            finally
            {
                Assert.Equal(0, Run("/unregisterassembly", SamplePath));
            }
            // Unregistering deletes the whole CLSID tree and the ProgID tree, subkeys included.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Clsid));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("Sample.ComClass"));
        }

        [Fact]
        public void StopApplicationEndsTheProgramsOfThatPath()
        {
            // A private copy of sleep gives a path that only this process runs, so
            // /stopapplication on that path can end no other program; 600 seconds ensures it ends
            // only if it is killed.
            string sleep = TempCopy("/bin/sleep");
            Process process = Process.Start(sleep, "600");
            Assert.Equal(0, Run("/stopapplication", sleep));
            Assert.True(process.WaitForExit(10000));
            // A path that no program runs still gives 0, so finding nothing to stop counts as
            // success.
            Assert.Equal(0, Run("/stopapplication", sleep + ".none"));
        }

        [Fact]
        public void AllowFullAccessOpensTheFileToEveryone()
        {
            string file = Path.GetTempFileName();
            // Mode 600 first, so the 777 checked below can only come from the program.
            Output("chmod", "600 " + file);
            Assert.Equal(0, Run("/allowfullaccess", file));
            // stat -c %a prints the octal mode, and 777 is 0x1FF, which is read, write and execute
            // for owner, group and others.
            Assert.Equal("777\n", Output("stat", "-c %a " + file));
            Assert.Equal(Failed, Run("/allowfullaccess", file + ".none"));
        }

        [Fact]
        public void NativeImageInstallAndRemove()
        {
            // A private copy, so the native image is expected at a unique path, the copy's path
            // plus ".so".
            string copy = TempCopy(SamplePath);
            Assert.Equal(0, Run("/nativeimageinstall", copy));
            Assert.True(System.IO.File.Exists(copy + ".so"));
            Assert.Equal(0, Run("/nativeimageremove", copy));
            Assert.False(System.IO.File.Exists(copy + ".so"));
        }

        [Fact]
        public void EmbeddedInstallerRunsAndRollsBack()
        {
            string log = Path.GetTempFileName();
            // The child process inherits this process's environment, which is how Sample's
            // installer finds the log file.
            Environment.SetEnvironmentVariable("SAMPLE_LOG", log);
            Assert.Equal(0, Run("/runembeddedinstaller", SamplePath));
            Assert.Equal(0, Run("/runembeddeduninstaller", SamplePath));
            Environment.SetEnvironmentVariable("SAMPLE_FAIL", "1");
            // Install throws while SAMPLE_FAIL is set, and the installer then rolls back; over the
            // three runs the log gathers "install commit", then "uninstall", then "install
            // rollback".
            Assert.Equal(Failed, Run("/runembeddedinstaller", SamplePath));
            // Cleared so that later tests, which share this environment, do not inherit the
            // failure.
            Environment.SetEnvironmentVariable("SAMPLE_FAIL", null);
            Assert.Equal("install commit uninstall install rollback ", System.IO.File.ReadAllText(log));
        }

        [Fact]
        public void StartAndStopService()
        {
            const string Key = @"SYSTEM\CurrentControlSet\Services\SetupUtilityTest";
            string sleep = TempCopy("/bin/sleep");
            RegistryKey service = Registry.LocalMachine.CreateSubKey(Key);
            // The program's path is quoted and followed by its arguments, which is the ImagePath
            // form that service start splits into a program and its arguments.
            service.SetValue("ImagePath", "\"" + sleep + "\" 600");
            // Mono writes the key to its files later unless asked.
            service.Flush();
            try
            {
                Assert.Equal(0, Run("/startservice", "SetupUtilityTest"));
                // pgrep passes over a zombie, whose command line is empty.
                Assert.NotEmpty(Output("pgrep", "-f " + sleep));
                // A second start fails while the first process still runs.
                Assert.Equal(Failed, Run("/startservice", "SetupUtilityTest"));
                Assert.Equal(0, Run("/stopservice", "SetupUtilityTest"));
                Assert.Empty(Output("pgrep", "-f " + sleep));
                // Stopping a service that is already stopped fails.
                Assert.Equal(Failed, Run("/stopservice", "SetupUtilityTest"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Key);
            }
            // Once the key is deleted, the service is missing, so starting it fails.
            Assert.Equal(Failed, Run("/startservice", "SetupUtilityTest"));
        }
    }
}
