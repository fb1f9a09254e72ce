using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // Each test runs SetupUtility.exe under Mono as an installer would, since its Main ends in
    // Environment.Exit. The tests share the GAC, the registry and the environment, so they stay in
    // one class, which xunit runs one test at a time.
    public class ProgramTests
    {
        // The exit code -1, as a Unix process reports it.
        private const int Failed = 255;

        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string SamplePath = Path.Combine(Folder, "Sample.dll");

        private static int Run(params string[] args)
        {
            return Exec("mono", "\"" + Path.Combine(Folder, "SetupUtility.exe") + "\" " + string.Join(" ", args), out _);
        }

        private static int Exec(string program, string arguments, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void MissingOrUnknownSwitchOrArgumentExitsFailed()
        {
            Assert.Equal(Failed, Run());
            Assert.Equal(Failed, Run("/nosuchswitch", SamplePath));
            Assert.Equal(Failed, Run("/gacinstall"));
        }

        [Fact]
        public void GacInstallAndRemove()
        {
            try
            {
                Assert.Equal(0, Run("/GacInstall", SamplePath));
                Exec("gacutil", "-l Sample", out string listed);
                Assert.Contains("Sample, Version=", listed);
            }
            finally
            {
                Assert.Equal(0, Run("/gacremove", SamplePath));
            }
            Exec("gacutil", "-l Sample", out string left);
            Assert.DoesNotContain("Sample, Version=", left);
            Assert.Equal(Failed, Run("/gacinstall", typeof(ProgramTests).Assembly.Location));
        }

        [Fact]
        public void RegisterAndUnregisterAssembly()
        {
            const string ClassKey = @"CLSID\{5B1C4A8E-2F0D-4C1B-9E7A-3D6F8A0B1C2D}";
            try
            {
                Assert.Equal(0, Run("/registerassembly", SamplePath));
                using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(ClassKey + @"\InprocServer32"))
                {
                    Assert.Equal("Sample.ComClass", server.GetValue("Class"));
                }
                using (RegistryKey progId = Registry.ClassesRoot.OpenSubKey(@"Sample.ComClass\CLSID"))
                {
                    Assert.Equal("{5B1C4A8E-2F0D-4C1B-9E7A-3D6F8A0B1C2D}", progId.GetValue(""));
                }
                // A class that is ComVisible(false) by its own attribute stays out.
                Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\{7E2D5B9F-3A1E-4D2C-8F6B-4E7A9B1C2D3E}"));
            }
            finally
            {
                Assert.Equal(0, Run("/unregisterassembly", SamplePath));
            }
            Assert.Null(Registry.ClassesRoot.OpenSubKey(ClassKey));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("Sample.ComClass"));
        }

        [Fact]
        public void StopApplicationEndsTheProgramsOfThatPath()
        {
            string sleep = TempCopy("/bin/sleep");
            Process process = Process.Start(sleep, "600");
            Assert.Equal(0, Run("/stopapplication", sleep));
            Assert.True(process.WaitForExit(10000));
            Assert.Equal(0, Run("/stopapplication", sleep + ".none"));
        }

[Fact]
        public void AllowFullAccessOpensTheFileToEveryone()
        {
            string file = Path.GetTempFileName();
            Exec("chmod", "600 " + file, out _);
            Assert.Equal(0, Run("/allowfullaccess", file));
            Exec("stat", "-c %a " + file, out string mode);
            Assert.Equal("777", mode.Trim());
            Assert.Equal(Failed, Run("/allowfullaccess", file + ".none"));
        }

[Fact]
        public void NativeImageInstallAndRemove()
        {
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
            Environment.SetEnvironmentVariable("SAMPLE_LOG", log);
            Assert.Equal(0, Run("/runembeddedinstaller", SamplePath));
            Assert.Equal(0, Run("/runembeddeduninstaller", SamplePath));
            Environment.SetEnvironmentVariable("SAMPLE_FAIL", "1");
            Assert.Equal(Failed, Run("/runembeddedinstaller", SamplePath));
            Environment.SetEnvironmentVariable("SAMPLE_FAIL", null);
            Assert.Equal("install commit uninstall install rollback ", System.IO.File.ReadAllText(log));
        }

        // A copy in a folder of its own, so that no other process or test shares its path.
        private static string TempCopy(string file)
        {
            string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), Path.GetFileName(file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            System.IO.File.Copy(file, copy);
            return copy;
        }
    }
}
