/*
 * A self-extracting launcher that unpacks a gzip archive embedded as a manifest resource into a
 * per-assembly folder under temp, ensures a runtime dependency, then starts the main executable
 * from that folder. Main holds a named mutex so that only one instance unpacks at a time. It
 * re-extracts only when the embedded index of paths and sizes no longer matches the disk. If
 * dependency installation fails it shows a message and deletes the folder; otherwise it launches
 * the program.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace StandaloneLoader
{
    class Program
    {
        const string TargetName = "EltadorStandalone";
        const string EltadorHostName = "Eltador.HostLauncher.exe";
        const string EltadorClientName = "EltadorClient.exe";
        internal const string StandaloneDataResourceName = "EltadorLoader.Resources.StandaloneData";
        internal const string DataIndexResourceName = "EltadorLoader.Resources.DataIndex";

        /// <summary>
        /// leaveOpen is true, so the caller's using disposes the resource stream, not the gzip
        /// stream.
        /// </summary>
        internal static void DecompressToDirectory(Stream standaloneDataStream, string sDir)
        {
            using (var gzipStream = new GZipStream(standaloneDataStream, CompressionMode.Decompress, true))
            using (var reader = new BinaryReader(gzipStream))
            {
                while (DecompressFile(sDir, reader))
                {
                }
            }
        }

        /// <summary>
        /// Each record holds a length-prefixed path string relative to sDir, then an Int64 byte
        /// count, then that many raw bytes. The end of the archive is recognised only when reading
        /// the next path hits the end of the stream.
        /// </summary>
        private static bool DecompressFile(string sDir, BinaryReader reader)
        {
            string relativePath;
            try
            {
                relativePath = reader.ReadString();
            }
            catch (EndOfStreamException)
            {
                // Return if no more files were in the archive
                return false;
            }

            long fileLength = reader.ReadInt64();

            FileInfo targetFile = new FileInfo(Path.Combine(sDir, relativePath));
            if (!targetFile.Directory.Exists)
                targetFile.Directory.Create();

            // FileMode.Create truncates an existing file, so re-extracting over an old folder
            // overwrites files in place.
            using (var targetStream = new FileStream(targetFile.FullName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var remainingBytes = fileLength;
                while (remainingBytes > 0)
                {
                    // For a 5 MB entry the loop reads 2 MB, 2 MB and 1 MB; a zero-length entry
                    // produces an empty file.
                    var bytesRead = (int)Math.Min(remainingBytes, 2 * 1024 * 1024); // stream by multiple chunks of up to 2MB
                    byte[] buffer = reader.ReadBytes(bytesRead);
                    remainingBytes -= bytesRead;
                    targetStream.Write(buffer, 0, bytesRead);
                }
            }
            return true;
        }

        private static void Log(string msg)
        {
            using (var sw = File.AppendText(Path.Combine(Path.GetTempPath(), "EltadorStandaloneLoader.log")))
            {
                sw.WriteLine($"{DateTime.Now}: {msg}");
            }
        }

        /// <summary>
        /// In builds without the DEBUG symbol, calls to this method are omitted entirely.
        /// </summary>
        [Conditional("DEBUG")]
        private static void DebugLog(string msg)
        {
            Log(msg);
        }

        /// <summary>
        /// Removing the folder makes IsDataExtracted fail on the next start, which forces a full
        /// extraction; errors such as locked files are ignored.
        /// </summary>
        private static void CleanupAfterFailedStart(string destPath)
        {
            if (Directory.Exists(destPath))
            {
                try
                {
                    Directory.Delete(destPath, true);
                }
                catch (Exception) { }
            }
        }

        private static void ExtractData(string destPath)
        {
            using (Stream standaloneDataStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StandaloneDataResourceName))
            {
                Log($"Extracting data to {destPath}");
                Log("Starting decompression");
                DecompressToDirectory(standaloneDataStream, destPath);
                Log("Finished");
            }
        }

        /// <summary>
        /// Each index line has the form relativePath|length. The method returns false at the first
        /// file that is missing or has a different size, so an entry "Bin64\a.dll|1024" fails
        /// against a 1000-byte file. Only sizes are compared, and an empty index returns true.
        /// </summary>
        internal static bool IsDataExtracted(Stream dataIndexStream, string destPath)
        {
            using (var streamReader = new StreamReader(dataIndexStream, Encoding.UTF8))
            {
                while (!streamReader.EndOfStream)
                {
                    var line = streamReader.ReadLine();
                    var parts = line.Split(new[] { '|' });
                    var relativePath = parts[0];

                    var path = Path.Combine(destPath, relativePath);
                    var fileInfo = new FileInfo(path);

                    var fileLength = long.Parse(parts[1]);

                    if (!fileInfo.Exists || fileInfo.Length != fileLength)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The mutex is named after the assembly, so every process of the same loader in the
        /// session shares it. It is held through extraction, dependency installation and launch.
        /// </summary>
        static readonly Mutex SingleInstanceMutex = new Mutex(false, Assembly.GetExecutingAssembly().GetName().Name);

        static void Main()
        {
            string ourTempPath = Path.GetTempPath();
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            AssemblyName currentAssemblyName = currentAssembly.GetName();
            // For an assembly named Foo, this gives <temp>\EltadorStandalone_Foo.
            string destPath = Path.Combine(ourTempPath, string.Format("{0}_{1}", TargetName, currentAssemblyName.Name));

            // If another instance is already unpacking into its directory in temp, we must not do that as well
            // in order to not overwrite its files. So show a message box asking the user to wait and exit.
            try
            {
                // WaitOne(0) checks without blocking. If an AbandonedMutexException is thrown,
                // this thread still ends up owning the mutex and goes on holding it.
                if (!SingleInstanceMutex.WaitOne(0))
                // another instance is already unpacking and running dependencyinstaller, so let's exit here
                {
                    var message = $"Another instance of {Path.GetFileName(currentAssemblyName.CodeBase)} is currently unpacking. Please wait until it opens before starting another instance.";
                    Log(message);
                    MessageBox.Show(message, "Eltador startup error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (AbandonedMutexException)
            {
                // this only means that a previous instance crashed, which is out of our control anyway, but might be due to a dependencyinstaller failure
                // so let's go on here
            }

            try
            {
                // If the destination path does not contain all current data (i.e., we're starting an Eltador update or the directory
                // never existed), (re)extract the data.

                if (!IsDataExtracted(currentAssembly.GetManifestResourceStream(DataIndexResourceName), destPath))
                    ExtractData(destPath);

                Log("Running DependencyInstaller...");
                // Only the two known installer failures clear this flag after telling the user.
                // Any other exception is logged and rethrown to the outer handler.
                var startAllowed = true;
                try
                {
                    DependencyInstaller.Runner.Run();
                    Log("DependencyInstaller ran successfully.");
                }
                catch (DependencyInstaller.DependencyDownloadFailedException ex)
                {
                    Log("DependencyInstaller threw a DependencyDownloadFailedException: " + ex);
                    MessageBox.Show("There was a problem downloading necessary components for Eltador.\n\nYou might want to check your internet connection and try again, or contact support@product.example.\n\n\nAdditional Error information:\n" + ex.Message,
                        "Eltador startup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    startAllowed = false;
                }
                catch (DependencyInstaller.DependencyInstallFailedException ex)
                {
                    Log("DependencyInstaller threw a DependencyInstallFailedException: " + ex);
                    MessageBox.Show("There was a problem installing necessary components for Eltador.\n\nYou might want to contact support@product.example.\n\n\nAdditional Error information:\n" + ex.Message,
                        "Eltador startup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    startAllowed = false;
                }
                catch (Exception ex)
                {
                    Log("DependencyInstaller threw an Exception: " + ex.Message);
                    throw;
                }

                if (startAllowed)
                {
                    RunEltador(destPath);
                }
                else
                {
                    // Deleting the folder here means the next start extracts from scratch.
                    CleanupAfterFailedStart(destPath);
                }
            }
            catch (Exception e)
            {
                Log(e.ToString());
                MessageBox.Show("Unfortunately, Eltador was unable to start. Here is some more information about the error: \n\n" + e,
                                "Eltador startup error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);

                CleanupAfterFailedStart(destPath);
            }
            finally
            {
                // A second instance started at any point before this line is turned away.
                SingleInstanceMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// The host launcher in Bin64 is preferred; otherwise the client is started, and if it is
        /// missing Process.Start throws to Main's outer handler. Neither process is waited on.
        /// </summary>
        private static void RunEltador(string destPath)
        {
            string hostName = Path.Combine(destPath, "Bin64", EltadorHostName);
            string clientName = Path.Combine(destPath, "Bin64", EltadorClientName);
            if (File.Exists(hostName))
            {
                Log(string.Format("Starting {0} ({1})", EltadorHostName, hostName));
                Process.Start(hostName);
            }
            else
            {
                Log(string.Format("Starting {0} ({1})", EltadorClientName, clientName));
                Process.Start(clientName);
            }
        }
    }
}
