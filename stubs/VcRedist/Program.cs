// Stand-in for the Visual C++ x64 redistributable installer (vc_redist.x64.exe) that the loader downloads and runs
// with "/install /passive". It installs no runtime: it only registers one where the loader looks for it.
using Microsoft.Win32;
using System;

namespace VcRedist
{
    class Program
    {
        static int Main()
        {
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
                {
                    key.SetValue("Installed", 1, RegistryValueKind.DWord);
                    key.SetValue("Minor", 22, RegistryValueKind.DWord);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1603; // the installer's code for a fatal error
            }
        }
    }
}
