using System;
using System.IO;

namespace Syrolor.Boats.Example
{
    /// <summary>
    /// The example host: builds the stand-in game's scene, loads the plug-in through the BepInEx
    /// stand-in's chainloader, then runs one command a line from standard input (see README.md).
    /// Usage: Syrolor.Boats.Example [--config DIR]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string configPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--config") configPath = args[i + 1];
            }
            Host host = new Host(Console.Out, configPath);
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!host.Execute(line)) break;
            }
            host.Quit();
            return 0;
        }
    }
}
