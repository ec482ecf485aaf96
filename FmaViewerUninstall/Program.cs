/*
 * Starts Windows Installer from the system directory to uninstall one product by its product code,
 * then exits without waiting or reporting any result.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace FmaViewer.Uninstall
{
    class Program
    {
        static void Main(string[] args)
        {
            string systemDir = Environment.SystemDirectory;
            string msiexec = Path.Combine(systemDir, "msiexec.exe");
            
            // If msiexec.exe is missing, nothing runs and the program exits silently.
            if (File.Exists(msiexec))
            {
                try
                {
                    Process process = new Process();
                    process.StartInfo.FileName = msiexec;
                    process.StartInfo.Arguments = " /uninstall {EC840427-B35E-4F6D-9099-C34F254EFD44}";
                    process.StartInfo.CreateNoWindow = true;
                    // Start returns without waiting, so the uninstall may still be running after
                    // this program ends. Any start failure is swallowed below.
                    process.Start();
                }
                catch
                {
                    // Ignore errors
                }
            }
        }
    }
}
