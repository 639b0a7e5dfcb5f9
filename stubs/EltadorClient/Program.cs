// Stand-in for the Eltador application, which this repository does not hold. EltadorLoader packs it as
// Bin64/EltadorClient.exe; started, it says which file it was started as and the folder it runs from.
using System;
using System.Reflection;

namespace EltadorClient
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine($"EltadorClient stand-in started as {Assembly.GetEntryAssembly().Location} in {Environment.CurrentDirectory}");
        }
    }
}
