/*
 * Supplies the assembly that the tests install, register and run installers from: one COM class to
 * register, one class that registration must skip, and an installer that logs each step it takes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Runtime.InteropServices;

namespace Sample
{
    /// <summary>
    /// Has no ComVisible attribute of its own, so the assembly's attribute, or its absence, decides
    /// whether it is registered.
    /// </summary>
    [Guid("5B1C4A8E-2F0D-4C1B-9E7A-3D6F8A0B1C2D")]
    public class ComClass
    {
    }

    /// <summary>
    /// Its own ComVisible(false) keeps it out of registration even though it has a Guid and a
    /// public constructor.
    /// </summary>
    [Guid("7E2D5B9F-3A1E-4D2C-8F6B-4E7A9B1C2D3E"), ComVisible(false)]
    public class HiddenClass
    {
    }

    // Appends each step to the file that SAMPLE_LOG names; Install fails when SAMPLE_FAIL is set.
    [RunInstaller(true)]
    public class SampleInstaller : Installer
    {
        public override void Install(IDictionary stateSaver)
        {
            Record("install");
            if (Environment.GetEnvironmentVariable("SAMPLE_FAIL") != null)
            {
                // The test expects Rollback to be called after this exception.
                throw new InstallException("Asked to fail.");
            }
        }

        public override void Commit(IDictionary savedState)
        {
            Record("commit");
        }

        public override void Rollback(IDictionary savedState)
        {
            Record("rollback");
        }

        public override void Uninstall(IDictionary savedState)
        {
            Record("uninstall");
        }

        private static void Record(string step)
        {
            // AppendAllText creates the log file if it is missing, but SAMPLE_LOG must be set.
            File.AppendAllText(Environment.GetEnvironmentVariable("SAMPLE_LOG"), step + " ");
        }
    }
}
