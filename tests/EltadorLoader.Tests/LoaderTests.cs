/*
 * Exercises the loader from both ends: one test runs EltadorLoader.exe and reads what the unpacked
 * client prints, others feed hand-built data to DecompressToDirectory and IsDataExtracted, and the
 * rest drive the VC++ runtime check and download through Runner.Run. The tests share the runtime
 * registry key and the ELTADOR_VCREDIST_URL environment variable, which is why the assembly
 * attribute below turns off parallel runs. Each test that depends on the runtime's state sets or
 * deletes the key itself first.
 */
using DependencyInstaller;
using Microsoft.Win32;
using StandaloneLoader;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EltadorLoader.Tests
{
    public class LoaderTests
    {
        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        const string RuntimeKey = @"Software\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
        // The throwaway temp folder that the test project's run settings give this process and the loader it starts
        static readonly string TempDir = Path.GetTempPath();

        static LoaderTests()
        {
            // Without the run settings these tests would write the machine's own registry
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                throw new InvalidOperationException("MONO_REGISTRY_PATH is not set: run the tests with dotnet test");
        }

        [Fact]
        public void StartUnpacksEltadorAndStartsItFromBin64()
        {
            // Installed=1 and Minor=22 is the one pair that IsInstalledNeedsInstalledAndMinor22
            // shows IsInstalled accepting.
            SetRuntime(1, 22);
            var destPath = Path.Combine(TempDir, "EltadorStandalone_EltadorLoader");
            var loader = Process.Start(new ProcessStartInfo(Path.Combine(BaseDir, "EltadorLoader.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all the redirected output before WaitForExit keeps the child from blocking
            // on a full pipe buffer.
            var output = loader.StandardOutput.ReadToEnd();
            loader.WaitForExit();

            // The expected files come from the index embedded in the loader's own assembly.
            Assert.True(Program.IsDataExtracted(typeof(Program).Assembly.GetManifestResourceStream(Program.DataIndexResourceName), destPath));
            Assert.Contains($"started as {Path.Combine(destPath, "Bin64", "EltadorClient.exe")}", output);
        }

        [Fact]
        public void DecompressToDirectoryWritesEveryFile()
        {
            // The large file is 2 MiB plus 100 bytes with a repeating pattern of period 251, so a
            // chunk written at the wrong offset shows up as a mismatch. The empty file covers zero
            // length, and the Bin64 path covers a subfolder.
            var files = new[]
            {
                Tuple.Create(Path.Combine("Bin64", "large.bin"), Enumerable.Range(0, 2 * 1024 * 1024 + 100).Select(i => (byte)(i % 251)).ToArray()),
                Tuple.Create("small.txt", Encoding.UTF8.GetBytes("small")),
                Tuple.Create("empty.txt", new byte[0]),
            };
            var packed = new MemoryStream();
            // leaveOpen keeps packed usable after disposing the writer, and disposing is what
            // writes the gzip trailer.
            using (var writer = new BinaryWriter(new GZipStream(packed, CompressionMode.Compress, true)))
            {
                foreach (var file in files)
                {
                    // Each record is a length-prefixed path string, an 8-byte length, and then the
                    // bytes.
                    writer.Write(file.Item1);
                    writer.Write((long)file.Item2.Length);
                    writer.Write(file.Item2);
                }
            }
            // DecompressToDirectory reads from the current position.
            packed.Position = 0;
            var destPath = NewFolder();

            Program.DecompressToDirectory(packed, destPath);

            foreach (var file in files)
                Assert.Equal(file.Item2, File.ReadAllBytes(Path.Combine(destPath, file.Item1)));
        }

        [Fact]
        public void IsDataExtractedOnlyWhenEveryFileHasItsLength()
        {
            var destPath = NewFolder();
            Directory.CreateDirectory(Path.Combine(destPath, "Bin64"));
            File.WriteAllText(Path.Combine(destPath, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(destPath, "Bin64", "b.txt"), "abcde");
            // The index holds one "path|length" line per file, with forward slashes and a trailing
            // newline.
            Func<bool> isDataExtracted = () => Program.IsDataExtracted(new MemoryStream(Encoding.UTF8.GetBytes("a.txt|3\nBin64/b.txt|5\n")), destPath);

            Assert.True(isDataExtracted());
            // The file still exists but is 4 bytes instead of the listed 3, which is enough to
            // fail.
            File.WriteAllText(Path.Combine(destPath, "a.txt"), "abcd");
            Assert.False(isDataExtracted());
            File.Delete(Path.Combine(destPath, "a.txt"));
            Assert.False(isDataExtracted());
        }

        [Fact]
        public void RunDownloadsAndRunsTheInstaller()
        {
            DeleteRuntime();
            var port = FreePort();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                Task.Run(() =>
                {
                    var context = server.GetContext();
                    var installer = File.ReadAllBytes(Path.Combine(BaseDir, "vc_redist.x64.exe"));
                    context.Response.OutputStream.Write(installer, 0, installer.Length);
                    context.Response.Close();
                });
                // Set in this process so that Runner.Run downloads from the local listener.
                Environment.SetEnvironmentVariable("ELTADOR_VCREDIST_URL", $"http://127.0.0.1:{port}/vc_redist.x64.exe");

                Runner.Run();
            }

            Assert.True(VisualCppRedistributable2015Installer.IsInstalled());
        }

        [Fact]
        public void IsInstalledNeedsInstalledAndMinor22()
        {
            DeleteRuntime();
            Assert.False(VisualCppRedistributable2015Installer.IsInstalled());
            SetRuntime(0, 22);
            Assert.False(VisualCppRedistributable2015Installer.IsInstalled());
            SetRuntime(1, 21);
            Assert.False(VisualCppRedistributable2015Installer.IsInstalled());
            SetRuntime(1, 22);
            Assert.True(VisualCppRedistributable2015Installer.IsInstalled());
        }

        [Fact]
        public void RunThrowsDownloadFailedWhenNothingAnswers()
        {
            DeleteRuntime();
            // The port has been released with nothing listening on it, so the connection is
            // refused.
            Environment.SetEnvironmentVariable("ELTADOR_VCREDIST_URL", $"http://127.0.0.1:{FreePort()}/vc_redist.x64.exe");

            Assert.Throws<DependencyDownloadFailedException>(() => Runner.Run());
        }

        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(TempDir, Path.GetRandomFileName())).FullName;
        }

        static int FreePort()
        {
            // Port 0 lets the OS pick a free port. Once the listener stops, another process could
            // take that port before the test uses it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void DeleteRuntime()
        {
            // With false, a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(RuntimeKey, false);
        }

        static void SetRuntime(int installed, int minor)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RuntimeKey))
            {
                key.SetValue("Installed", installed, RegistryValueKind.DWord);
                key.SetValue("Minor", minor, RegistryValueKind.DWord);
            }
        }
    }
}
