/*
 * Makes sure a 64-bit Visual C++ runtime is present before anything else starts. Runner.Run passes
 * control to the redistributable installer. The installer reads a machine-wide registry key and
 * returns early when that key reports an installed build with a high enough minor version.
 * Otherwise it downloads the installer executable into a new random temp folder, runs it passively
 * and waits for it. Download errors and unaccepted exit codes become two separate exception types,
 * so callers can tell them apart, and the temp folder is deleted whether or not the install
 * succeeds.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace DependencyInstaller
{
    public static class Runner
    {
        public static void Run()
        {
            VisualCppRedistributable2015Installer.Run();
        }
    }

    public class DependencyDownloadFailedException : Exception
    {
        public DependencyDownloadFailedException(String message, Exception innerException) : base(message, innerException) { }
    }

    public class DependencyInstallFailedException : Exception
    {
        public DependencyInstallFailedException(String message, Exception innerException) : base(message, innerException) { }
    }

    public static class VisualCppRedistributable2015Installer
    {
        const int MinimumMinorVersion = 22;
        /// <summary>
        /// Setting the ELTADOR_VCREDIST_URL environment variable replaces the default address; the
        /// property is read again at each use.
        /// </summary>
        static string DownloadUrl => Environment.GetEnvironmentVariable("ELTADOR_VCREDIST_URL") ?? "https://aka.ms/vs/16/release/vc_redist.x64.exe";
        const string ExeFileName = "vc_redist.x64.exe";
        const int NewerVersionExitCode = 1638;

        public static void Run()
        {
            if (IsInstalled())
            {
                return;
            }

            Install();
        }

        public static bool IsInstalled()
        {
            using (RegistryKey registry = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                if (registry == null)
                {
                    return false;
                }

                // A missing value, or one not stored as an integer, gives null; the lifted
                // comparison installed > 0 is already false for null, so it counts as not
                // installed.
                Int32? installed = registry.GetValue("Installed") as Int32?;
                bool isInstalled = installed > 0 && installed != null;
                Int32? minor = registry.GetValue("Minor") as Int32?;

                // For example, Installed=1 with Minor=21 returns false and leads to an install.
                return isInstalled && minor >= MinimumMinorVersion && minor != null;
            }
        }

        static void Install()
        {
            // A random folder name keeps the download from clashing with other files in temp.
            string installerDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string installerPath = Path.Combine(installerDirectory, ExeFileName);
            try
            {
                try
                {
                    Directory.CreateDirectory(installerDirectory);
                    using (WebClient myWebClient = new WebClient())
                    {
                        myWebClient.DownloadFile(DownloadUrl, installerPath);
                    }
                }
                catch (Exception ex)
                {
                    throw new DependencyDownloadFailedException(String.Format("Error downloading {0}", DownloadUrl), ex);
                }
                Process process = Process.Start(installerPath, "/install /passive");
                process.WaitForExit();
                // Zero and NewerVersionExitCode are both accepted as success.
                if (process.ExitCode != 0 && process.ExitCode != NewerVersionExitCode)
                {
                    throw new DependencyInstallFailedException("VisualCppRedistributable2015Installer: Installer ExitCode: " + process.ExitCode, null);
                }
            }
            finally
            {
                DeleteInstallerDirectory(installerDirectory);
            }
        }

        /// <summary>
        /// Deletion errors are ignored so they cannot hide the outcome of the install.
        /// </summary>
        private static void DeleteInstallerDirectory(string installerDirectory)
        {
            try
            {
                if (Directory.Exists(installerDirectory))
                {
                    Directory.Delete(installerDirectory, true);
                }
            }
            catch (Exception) { }
        }
    }
}
