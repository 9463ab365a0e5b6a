using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SortAndSearchExample
{
    /// <summary>
    /// dotnet run --project example -- [--crate] [--torches] [FILE]: loads the plug-in (and with the
    /// flags the stand-in theme plug-ins), runs FILE's commands, then those on standard input.
    /// </summary>
    public static class Program
    {
        /// <summary>Exits 1 when a command failed.</summary>
        public static int Main(string[] args)
        {
            bool failed = false;
            Host host = new Host(args.Contains("--crate"), args.Contains("--torches"));
            string file = args.FirstOrDefault(a => !a.StartsWith("--"));
            IEnumerable<string> lines = file != null ? File.ReadLines(file) : Enumerable.Empty<string>();
            foreach (string line in lines.Concat(ReadStandardInput()))
            {
                if (line.Split('#')[0].Trim().Length > 0) Console.WriteLine("> " + line.Trim());
                foreach (string output in host.Run(line))
                {
                    Console.WriteLine(output);
                    failed |= output.StartsWith("error: ");
                }
            }
            return failed ? 1 : 0;
        }

        private static IEnumerable<string> ReadStandardInput()
        {
            for (string line = Console.ReadLine(); line != null; line = Console.ReadLine()) yield return line;
        }
    }
}
