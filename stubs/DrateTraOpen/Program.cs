// Stand-in of DrateTraOpen.exe, the DrateTra download program that PelroRia.exe starts:
// it reads the .hd file named by its argument and appends its path, the working directory
// and the file's text as one line to DrateTraOpen.log in the working directory.
using System;
using System.IO;

namespace DrateTraOpen
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            string hdText = File.ReadAllText(args[0]);

            File.AppendAllText(
                "DrateTraOpen.log",
                args[0] + "\t" + Environment.CurrentDirectory + "\t" + hdText + Environment.NewLine
            );
        }
    }
}
