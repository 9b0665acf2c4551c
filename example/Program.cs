using System;
using Lanrora.Install;

namespace Lanrora.Install.Example
{
    /// <summary>
    /// Runs the shortcut and file type association repair as an installed app does at start-up,
    /// for the install directory given on the command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Lanrora.Install.Example <install directory>");
                return 2;
            }
            ShortcutPathMigration.RunOncePerVersion(args[0]);
            return 0;
        }
    }
}
