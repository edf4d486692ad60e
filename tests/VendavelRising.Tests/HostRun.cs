using System;
using System.Diagnostics;
using System.IO;

namespace VendavelRising.Tests
{
    /// <summary>Starts the host in its own process and folder, types the commands and returns what it printed.</summary>
    internal static class HostRun
    {
        internal static string HostDll
        {
            get
            {
                // tests/VendavelRising.Tests/bin/<Configuration>/net10.0 -> stubs/Host/bin/<Configuration>/net10.0
                var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
                string configuration = bin.Parent.Name;
                DirectoryInfo root = bin.Parent.Parent.Parent.Parent.Parent;
                return Path.Combine(root.FullName, "stubs", "Host", "bin", configuration, "net10.0", "Host.dll");
            }
        }

        // Every run's folder sits under one root, which is removed when the test process ends.
        private static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vendavel-host-" + Guid.NewGuid().ToString("N"))).FullName;

        static HostRun()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Root, true);
        }

        /// <summary>A fresh folder for the host's config and saves.</summary>
        internal static string NewFolder()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static string Run(string commands, string folder = null)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + HostDll + "\"")
            {
                WorkingDirectory = folder ?? NewFolder(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using (Process p = Process.Start(start))
            {
                p.StandardInput.Write(commands.Replace("; ", "\n") + "\nquit\n");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
