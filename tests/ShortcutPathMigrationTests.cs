/*
 * Tests the per-version migration that moves the user's shortcuts and prog IDs from the old
 * install folder to the new one. RunOncePerVersion keeps its state in two values under the marker
 * key: the finished version, and a "version|count" attempt counter. Each run test therefore starts
 * from ClearedMarker. The remaining tests pin the pieces a pass is built from: repairing a folder
 * tree, prefix and icon rewrites, and recognising an icon cached by Windows Installer.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Lanrora.Install.Tests
{
    public class ShortcutPathMigrationTests
    {
        private const string MarkerKey = @"Software\Obrotro\Lanrora";
        private const string ProgIdKey = @"Software\Classes\Lanrora.MigrationTest";
        /// <summary>
        /// The marker stores this assembly's version, so a newer build runs the migration again.
        /// </summary>
        private static readonly string Version = typeof(ShortcutPathMigration).Assembly.GetName().Version!.ToString();
        private static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        private static readonly string Programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);

        private static RegistryKey ClearedMarker()
        {
            RegistryKey marker = Registry.CurrentUser.CreateSubKey(MarkerKey);
            // Passing false lets the delete pass when the value is absent. The open key is
            // returned so the test can read the marker after the run.
            marker.DeleteValue("ShortcutPathMigrationVersion", false);
            marker.DeleteValue("ShortcutPathMigrationAttempts", false);
            return marker;
        }

        /// <summary>
        /// The install directory is given with and without a trailing backslash; both must be taken
        /// as the new folder.
        /// </summary>
        [Theory]
        [InlineData(Fixtures.NewDir)]
        [InlineData(@"C:\Program Files\Obrotro\ICA Client\SelfServicePlugin")]
        public void RunOncePerVersionRewritesTheUsersShortcutsAndProgIdsOnce(string installDirectory)
        {
            string desktopLink = Path.Combine(Desktop, "Lanrora test.lnk");
            string programsLink = Path.Combine(Programs, "Lanrora test.lnk");
            using RegistryKey marker = ClearedMarker();
            try
            {
                Fixtures.MakeShortcut(desktopLink, Fixtures.OldDir + "SelfService.exe");
                Fixtures.MakeShortcut(programsLink, Fixtures.OldDir + "SelfService.exe");
                using (RegistryKey command = Registry.CurrentUser.CreateSubKey(ProgIdKey + @"\shell\open\command"))
                    command.SetValue(null, "\"" + Fixtures.OldDir + "SelfService.exe\" \"%1\"");

                // Desktop and Start Menu Programs shortcuts are rewritten in one pass, along with
                // the prog ID command under the user's Classes.
                ShortcutPathMigration.RunOncePerVersion(installDirectory);

                Assert.Equal(Fixtures.NewDir + "SelfService.exe", Fixtures.Read(desktopLink).TargetPath, ignoreCase: true);
                Assert.Equal(Fixtures.NewDir + "SelfService.exe", Fixtures.Read(programsLink).TargetPath, ignoreCase: true);
                using (RegistryKey command = Registry.CurrentUser.OpenSubKey(ProgIdKey + @"\shell\open\command")!)
                    Assert.Equal("\"" + Fixtures.NewDir + "SelfService.exe\" \"%1\"", command.GetValue(null));
                Assert.Equal(Version, marker.GetValue("ShortcutPathMigrationVersion"));

                // Recreating a stale shortcut after the marker is set and running again must leave
                // it stale: the pass runs only once for this version.
                Fixtures.MakeShortcut(desktopLink, Fixtures.OldDir + "SelfService.exe");
                ShortcutPathMigration.RunOncePerVersion(installDirectory);
                Assert.Equal(Fixtures.OldDir + "SelfService.exe", Fixtures.Read(desktopLink).TargetPath, ignoreCase: true);
            }
            finally
            {
                File.Delete(desktopLink);
                File.Delete(programsLink);
                Registry.CurrentUser.DeleteSubKeyTree(ProgIdKey, false);
            }
        }

        [Fact]
        public void RunOncePerVersionSkipsAnyOtherFolder()
        {
            string desktopLink = Path.Combine(Desktop, "Lanrora test.lnk");
            using RegistryKey marker = ClearedMarker();
            try
            {
                Fixtures.MakeShortcut(desktopLink, Fixtures.OldDir + "SelfService.exe");

                // An install directory other than the new folder causes no rewrite and no marker.
                ShortcutPathMigration.RunOncePerVersion(Fixtures.OldDir);

                Assert.Equal(Fixtures.OldDir + "SelfService.exe", Fixtures.Read(desktopLink).TargetPath, ignoreCase: true);
                Assert.Null(marker.GetValue("ShortcutPathMigrationVersion"));
            }
            finally
            {
                File.Delete(desktopLink);
            }
        }

        [Fact]
        public void RunOncePerVersionRetriesAFailedPassUpToTheThirdAttempt()
        {
            string broken = Path.Combine(Desktop, "Lanrora broken.lnk");
            using RegistryKey marker = ClearedMarker();
            try
            {
                // A file with a .lnk name but no shortcut inside makes the pass fail each time.
                File.WriteAllText(broken, "not a shortcut");

                ShortcutPathMigration.RunOncePerVersion(Fixtures.NewDir);
                // Each failed run stores the version and its attempt number, separated by a bar.
                Assert.Equal(Version + "|1", marker.GetValue("ShortcutPathMigrationAttempts"));
                Assert.Null(marker.GetValue("ShortcutPathMigrationVersion"));

                ShortcutPathMigration.RunOncePerVersion(Fixtures.NewDir);
                Assert.Equal(Version + "|2", marker.GetValue("ShortcutPathMigrationAttempts"));

                // The third failure ends the retries: the version is recorded as done and the
                // attempt counter is removed.
                ShortcutPathMigration.RunOncePerVersion(Fixtures.NewDir);
                Assert.Equal(Version, marker.GetValue("ShortcutPathMigrationVersion"));
                Assert.Null(marker.GetValue("ShortcutPathMigrationAttempts"));
            }
            finally
            {
                File.Delete(broken);
            }
        }

        [Fact]
        public void RepairFolderRewritesStaleShortcutsInTheTreeAndLeavesCurrentOnes()
        {
            using var temp = new TempFolder();
            string oldDir = temp[@"old\"], newDir = temp[@"new\"];
            Directory.CreateDirectory(temp["sub"]);
            // The working directory is the old folder without its trailing backslash; it is
            // expected to become the bare new folder. Icon index 3 must survive the move.
            Fixtures.MakeShortcut(temp["stale.lnk"], oldDir + "app.exe", temp["old"], oldDir + "app.ico", 3);
            Fixtures.MakeShortcut(temp[@"sub\stale.lnk"], oldDir + "app.exe", oldDir);
            Fixtures.MakeShortcut(temp["current.lnk"], newDir + "app.exe", newDir, newDir + "app.ico");
            // An unchanged write time shows the current shortcut was not saved again, not merely
            // left with equal values.
            DateTime currentWritten = File.GetLastWriteTimeUtc(temp["current.lnk"]);

            ShortcutRepairResult result = ShortcutPathMigration.RepairFolder(temp.Path, oldDir, newDir);

            // Two stale shortcuts are counted, one of them in a subfolder, so the search covers
            // the whole tree.
            Assert.Equal(2, result.Rewritten);
            Assert.Equal(0, result.Failed);
            IShortcut stale = Fixtures.Read(temp["stale.lnk"]);
            Assert.Equal(newDir + "app.exe", stale.TargetPath, ignoreCase: true);
            Assert.Equal(temp["new"], stale.WorkingDirectory, ignoreCase: true);
            Assert.Equal(newDir + "app.ico", stale.IconLocation, ignoreCase: true);
            Assert.Equal(newDir, Fixtures.Read(temp[@"sub\stale.lnk"]).WorkingDirectory, ignoreCase: true);
            Assert.Equal(currentWritten, File.GetLastWriteTimeUtc(temp["current.lnk"]));
        }

        [Fact]
        public void TryRewritePrefixSwapsALeadingPrefixAndTheBareFolderOnlyWhenAsked()
        {
            // Matching ignores case, and the new prefix is written as given, so "c:\OLD\app.exe"
            // becomes "C:\new\app.exe".
            Assert.True(ShortcutPathMigration.TryRewritePrefix(@"c:\OLD\app.exe", @"C:\old\", @"C:\new\", false, out string? output));
            Assert.Equal(@"C:\new\app.exe", output);
            // The prefix counts only at the start of the text, not anywhere inside it.
            Assert.False(ShortcutPathMigration.TryRewritePrefix(@"D:\other\C:\old\app.exe", @"C:\old\", @"C:\new\", false, out _));
            // The bare old folder without a trailing backslash matches only when the fourth
            // argument is true, and then it becomes the bare new folder.
            Assert.False(ShortcutPathMigration.TryRewritePrefix(@"C:\old", @"C:\old\", @"C:\new\", false, out _));
            Assert.True(ShortcutPathMigration.TryRewritePrefix(@"C:\old", @"C:\old\", @"C:\new\", true, out output));
            Assert.Equal(@"C:\new", output);
            // Null input yields false and a null output.
            Assert.False(ShortcutPathMigration.TryRewritePrefix(null, @"C:\old\", @"C:\new\", true, out output));
            Assert.Null(output);
        }

        [Fact]
        public void TryRewriteIconMovesTheIconOrFallsBackToTheTargetForAMissingCachedIcon()
        {
            const string cached = @"C:\Windows\Installer\{12345678-1234-1234-1234-123456789012}\icon.ico";
            string target = Fixtures.NewDir + "app.exe";

            // An icon in the old folder moves to the new one and keeps its index, 4 here.
            Assert.True(ShortcutPathMigration.TryRewriteIcon(Fixtures.OldDir + "app.ico", 4, true, target, Fixtures.OldDir, Fixtures.NewDir, out string icon, out int index));
            Assert.Equal((Fixtures.NewDir + "app.ico", 4), (icon, index));
            // With the flag false, an icon cached by Windows Installer gives way to the shortcut's
            // target at index 0. With the flag true it is not replaced.
            Assert.True(ShortcutPathMigration.TryRewriteIcon(cached, 4, false, target, Fixtures.OldDir, Fixtures.NewDir, out icon, out index));
            Assert.Equal((target, 0), (icon, index));
            Assert.False(ShortcutPathMigration.TryRewriteIcon(cached, 4, true, target, Fixtures.OldDir, Fixtures.NewDir, out _, out _));
            // The fallback applies only when the target is in the new folder; a target elsewhere
            // leaves nothing to rewrite.
            Assert.False(ShortcutPathMigration.TryRewriteIcon(cached, 4, false, @"C:\Other\app.exe", Fixtures.OldDir, Fixtures.NewDir, out _, out _));
        }

        /// <summary>
        /// Only a path with a complete braced GUID folder followed by a file name counts. A cut-off
        /// GUID, a GUID folder with no file, or another system path do not.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Windows\Installer\{12345678-1234-1234-1234-123456789012}\icon.ico", true)]
        [InlineData(@"C:\Windows\Installer\{12345678-1234-1234-1234-1234567", false)]
        [InlineData(@"C:\Windows\Installer\{12345678-1234-1234-1234-123456789012}", false)]
        [InlineData(@"C:\Windows\System32\shell32.dll", false)]
        public void IsWindowsInstallerCacheIconWantsAWholeGuidFolder(string iconPath, bool expected)
        {
            Assert.Equal(expected, ShortcutPathMigration.IsWindowsInstallerCacheIcon(iconPath));
        }
    }
}
