// Stand-in for the game (AC2Unreal-Win64-Shipping.exe) and for the installer
// (AC2-Unreal-Setup-<version>.exe): records how it was started, runs for three seconds, exits 0.
using System;
using System.IO;
using System.Threading;

internal static class StandIn
{
    private static void Main()
    {
        string line = Environment.CommandLine;
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "stand-ins.log"), line + Environment.NewLine);
        Console.WriteLine(line);
        Thread.Sleep(3000);
    }
}
