// Stand-in for System.Configuration.Install.AssemblyInstaller, which runs nothing under Mono. It
// derives from no Installer, so that Program sees one type of this name.
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace System.Configuration.Install
{
    /// <summary>
    /// Unlike the library class, which derives from Installer, this one has no Installers
    /// collection: the constructor loads the assembly and keeps one instance of each public,
    /// concrete installer type marked RunInstaller(true), and Run goes through them in order, or
    /// backwards for Rollback.
    /// </summary>
    public class AssemblyInstaller
    {
        private readonly string path;
        private readonly string[] commandLine;
        private readonly Installer[] installers;

        public AssemblyInstaller(string fileName, string[] commandLine)
        {
            path = Path.GetFullPath(fileName);
            // Mono's InstallContext throws on the null command line that Program passes.
            this.commandLine = commandLine ?? new string[0];
            installers = Assembly.LoadFrom(path).GetExportedTypes()
                .Where(type => typeof(Installer).IsAssignableFrom(type) && !type.IsAbstract
                    && type.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true)
                .Select(type => (Installer)Activator.CreateInstance(type)).ToArray();
        }

        public bool UseNewContext { get; set; }

        public void Install(IDictionary savedState)
        {
            Run(savedState, (installer, state) => installer.Install(state));
        }

        public void Commit(IDictionary savedState)
        {
            Run(savedState, (installer, state) => installer.Commit(state));
        }

        public void Rollback(IDictionary savedState)
        {
            Run(savedState, (installer, state) => installer.Rollback(state), true);
        }

        public void Uninstall(IDictionary savedState)
        {
            Run(savedState, (installer, state) => installer.Uninstall(state));
        }

        // Each installer keeps its own state, nested in savedState under its type's name.
        private void Run(IDictionary savedState, Action<Installer, IDictionary> step, bool reverse = false)
        {
            foreach (Installer installer in reverse ? installers.Reverse() : installers)
            {
                if (UseNewContext)
                {
                    installer.Context = new InstallContext(null, commandLine);
                    installer.Context.Parameters["assemblypath"] = path;
                }
                string key = installer.GetType().FullName;
                savedState[key] = savedState[key] ?? new Hashtable();
                step(installer, (IDictionary)savedState[key]);
            }
        }
    }
}
