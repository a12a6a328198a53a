/*
 * Runs every test suite in a fixed order under one root folder, then prints the collected PASS
 * lines and a count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace TorvaRix.IconArrange
{
    internal static class Tests
    {
        /// <summary>
        /// Each suite throws on its first failing check, so reaching the last line means none failed.
        /// </summary>
        internal static void Run(string root)
        {
            Directory.CreateDirectory(root);var passed=new List<string>();
            passed.AddRange(LayoutStabilityTests.Run());
            passed.AddRange(ConfigCompatibilityTests.Run(root));
            // These two suites return nothing here; their PASS lines are read from files they
            // write under root, and ReadAllLines throws if a file is missing.
            ServerSaveTests.Run(root);passed.AddRange(File.ReadAllLines(Path.Combine(root,"editor-session-PASS.txt")));
            StandaloneTests.Run(root);passed.AddRange(File.ReadAllLines(Path.Combine(root,"standalone-PASS.txt")));
            passed.AddRange(ServerLauncherTests.Run(root));
            passed.AddRange(InventoryTests.Run(root));
            passed.AddRange(DesktopFilesTests.Run(root));
            passed.AddRange(DesktopLayoutEngineTests.Run());
            passed.AddRange(WorkLeaseTests.Run());
            foreach(var line in passed)Console.WriteLine(line);
            // Failed is printed as a literal 0 because any failure throws before this line is
            // reached.
            Console.WriteLine(passed.Count+" passed, 0 failed");
        }
    }
}
