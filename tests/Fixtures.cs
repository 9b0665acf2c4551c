/*
 * Shared test helpers. MakeShortcut writes .lnk files directly through the shell's COM objects,
 * independently of the code under test, while Read loads them back through Env.Shortcuts, so each
 * check goes through the production reader. TempFolder gives each test its own folder on disk and
 * removes it on disposal.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Lanrora.Install.WinAPI;
using Xunit;

// The tests share the user's folders and keys in the Wine prefix, so none runs beside another.
[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace Lanrora.Install.Tests
{
    /// <summary>
    /// Shortcuts made through the shell, and a temporary folder that is removed afterwards.
    /// </summary>
    internal static class Fixtures
    {
        /// <summary>
        /// Both prefixes end with a backslash, as the prefix rewrites in the migration tests
        /// expect.
        /// </summary>
        public const string OldDir = @"C:\Program Files (x86)\Obrotro\ICA Client\SelfServicePlugin\";
        public const string NewDir = @"C:\Program Files\Obrotro\ICA Client\SelfServicePlugin\";

        public static void MakeShortcut(string path, string target, string workingDirectory = "", string icon = "", int iconIndex = 0)
        {
            var link = (UnsafeNativeMethods.IShellLinkW)new UnsafeNativeMethods.CShellLink();
            try
            {
                link.SetPath(target);
                link.SetWorkingDirectory(workingDirectory);
                // Every shortcut made here has /x as its arguments, which ShortcutTests checks on
                // reading.
                link.SetArguments("/x");
                if (icon.Length > 0)
                    link.SetIconLocation(icon, iconIndex);
                ((UnsafeNativeMethods.IPersistFile)link).Save(path, true);
            }
            finally
            {
                // Released in finally, so a failing setter or save does not keep the COM object
                // alive until finalization.
                Marshal.ReleaseComObject(link);
            }
        }

        public static IShortcut Read(string path)
        {
            return Env.Shortcuts.Open(path);
        }
    }

    internal sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// The N format gives a GUID as 32 hex digits, so parallel or leftover runs never share a
        /// folder.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanrora-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string this[string name] => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            // Recursive delete: whatever a test left in the folder goes with it.
            Directory.Delete(Path, true);
        }
    }
}
