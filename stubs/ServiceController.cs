// Stand-in for System.ServiceProcess.ServiceController, which throws under Mono. A service is its
// key HKLM\SYSTEM\CurrentControlSet\Services\NAME in Mono's registry: ImagePath its command line,
// ProcessId the process that Start ran.
using System.Diagnostics;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public string MachineName { get; set; }

        public string ServiceName { get; set; }

        public void Start()
        {
            RegistryKey key = Open(false);
            // The program's path, quoted or not, then its arguments.
            string command = ((string)key.GetValue("ImagePath")).Trim();
            int end = command.StartsWith("\"") ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ');
            end = end > 0 ? end : command.Length;
            Process process = Process.Start(new ProcessStartInfo(command.Substring(0, end).Trim('"'), command.Substring(end)) { UseShellExecute = false });
            key.SetValue("ProcessId", process.Id);
        }

        public void Stop()
        {
            RegistryKey key = Open(true);
            Process.GetProcessById((int)key.GetValue("ProcessId")).Kill();
            key.DeleteValue("ProcessId");
        }

        // GetProcessById throws ArgumentException for an ended process, a zombie too.
        private RegistryKey Open(bool running)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, true);
            if (key == null)
            {
                throw new InvalidOperationException("Service " + ServiceName + " is missing.");
            }
            bool runs = true;
            try
            {
                Process.GetProcessById((int)key.GetValue("ProcessId", -1));
            }
            catch (ArgumentException)
            {
                runs = false;
            }
            if (runs != running)
            {
                throw new InvalidOperationException("Service " + ServiceName + (running ? " is stopped." : " runs."));
            }
            return key;
        }
    }
}
