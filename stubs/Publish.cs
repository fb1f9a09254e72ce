// Stand-in for System.EnterpriseServices.Internal.Publish, which throws under Mono: the GAC through
// Mono's gacutil, and COM registration as the keys that Windows writes, in Mono's registry.
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        public void GacInstall(string AssemblyPath)
        {
            Gacutil("-i \"" + AssemblyPath + "\"");
        }

        public void GacRemove(string AssemblyPath)
        {
            Gacutil("-u \"" + AssemblyName.GetAssemblyName(AssemblyPath).FullName + "\"");
        }

        public void RegisterAssembly(string AssemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(AssemblyPath);
            foreach (Type type in ComClasses(assembly))
            {
                string clsid = Clsid(type);
                // Only InprocServer32's default, Class, Assembly and CodeBase values and the
                // ProgID's CLSID key are written here, while Windows' own registration also sets
                // values such as ThreadingModel and RuntimeVersion.
                RegistryKey server = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\InprocServer32");
                server.SetValue("", "mscoree.dll");
                server.SetValue("Class", type.FullName);
                server.SetValue("Assembly", assembly.FullName);
                server.SetValue("CodeBase", assembly.CodeBase);
                Registry.ClassesRoot.CreateSubKey(Marshal.GenerateProgIdForType(type) + @"\CLSID").SetValue("", clsid);
            }
        }

        public void UnRegisterAssembly(string AssemblyPath)
        {
            foreach (Type type in ComClasses(Assembly.LoadFrom(AssemblyPath)))
            {
                Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + Clsid(type), false);
                Registry.ClassesRoot.DeleteSubKeyTree(Marshal.GenerateProgIdForType(type), false);
            }
        }

        private static string Clsid(Type type)
        {
            return type.GUID.ToString("B").ToUpper();
        }

        // Mono's Marshal.IsTypeVisibleFromCom throws, so a type's own ComVisible, else its
        // assembly's, decides. Mono gives a type without a Guid an empty one.
        private static Type[] ComClasses(Assembly assembly)
        {
            ComVisibleAttribute visible = assembly.GetCustomAttribute<ComVisibleAttribute>();
            return assembly.GetExportedTypes().Where(type => !type.IsAbstract && type.GUID != Guid.Empty
                && type.GetConstructor(Type.EmptyTypes) != null
                && (type.GetCustomAttribute<ComVisibleAttribute>(false) ?? visible)?.Value != false).ToArray();
        }

        private static void Gacutil(string arguments)
        {
            Process gacutil = Process.Start(new ProcessStartInfo("gacutil", arguments) { UseShellExecute = false });
            gacutil.WaitForExit();
            if (gacutil.ExitCode != 0)
            {
                throw new InvalidOperationException("gacutil failed.");
            }
        }
    }
}
