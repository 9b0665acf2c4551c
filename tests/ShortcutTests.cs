/*
 * Tests the shortcut provider behind Env.Shortcuts and ShortcutHandler.CheckShortcutIsProper
 * against real .lnk files in a temporary folder. The shortcuts are written by
 * Fixtures.MakeShortcut, so reading, listing and deleting are each checked against files the code
 * under test did not write.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Lanrora.Install.Tests
{
    public class ShortcutTests
    {
        [Fact]
        public void CreateOrOpenReadsAnExistingShortcutAndGivesANewOneForAMissingPath()
        {
            using var temp = new TempFolder();
            File.WriteAllText(temp["app.exe"], "");
            Fixtures.MakeShortcut(temp["app.lnk"], temp["app.exe"], temp.Path, temp["app.ico"], 2);

            // The fields read back match what MakeShortcut wrote, and /x is the arguments every
            // fixture shortcut carries.
            IShortcut shortcut = Env.Shortcuts.CreateOrOpen(temp["app.lnk"]);
            Assert.Equal(temp["app.lnk"], shortcut.Location);
            Assert.Equal(temp["app.exe"], shortcut.TargetPath, ignoreCase: true);
            Assert.Equal("/x", shortcut.Arguments);
            Assert.Equal(temp.Path, shortcut.WorkingDirectory, ignoreCase: true);
            Assert.Equal(temp["app.ico"], shortcut.IconLocation, ignoreCase: true);

            // For a missing path, the provider returns an empty shortcut holding only its location
            // and writes nothing to disk.
            IShortcut created = Env.Shortcuts.CreateOrOpen(temp["new.lnk"]);
            Assert.Equal(temp["new.lnk"], created.Location);
            Assert.Equal("", created.TargetPath);
            Assert.False(File.Exists(temp["new.lnk"]));
        }

        [Fact]
        public void GetShortcutsListsTheFolderAndWithAllDirectoriesItsSubfolders()
        {
            using var temp = new TempFolder();
            Directory.CreateDirectory(temp["sub"]);
            Fixtures.MakeShortcut(temp["a.lnk"], temp["a.exe"]);
            Fixtures.MakeShortcut(temp[@"sub\b.lnk"], temp["b.exe"]);

            // Without a search option only the top folder is listed; with AllDirectories the
            // shortcut in the subfolder counts too.
            Assert.Equal(new[] { temp["a.lnk"] }, Env.Shortcuts.GetShortcuts(temp.Path).Select(s => s.Location));
            Assert.Equal(2, Env.Shortcuts.GetShortcuts(temp.Path, SearchOption.AllDirectories).Count());
        }

        [Fact]
        public void DeleteRemovesAShortcutAndOnePinnedToQuickLaunch()
        {
            using var temp = new TempFolder();
            // A path containing \User Pinned\, the case that AppReceiver.FlushPinnedShortcut
            // deletes directly; both kinds must be gone after Delete.
            string pinned = temp[@"Quick Launch\User Pinned\TaskBar\app.lnk"];
            Directory.CreateDirectory(Path.GetDirectoryName(pinned)!);
            Fixtures.MakeShortcut(temp["app.lnk"], temp["app.exe"]);
            Fixtures.MakeShortcut(pinned, temp["app.exe"]);

            Env.Shortcuts.Delete(Env.Shortcuts.Open(temp["app.lnk"]));
            Env.Shortcuts.Delete(Env.Shortcuts.Open(pinned));

            Assert.False(File.Exists(temp["app.lnk"]));
            Assert.False(File.Exists(pinned));
        }

        [Fact]
        public void CheckShortcutIsProperNeedsALiveTarget()
        {
            using var temp = new TempFolder();
            File.WriteAllText(temp["app.exe"], "");
            // The icon passed to the check differs from the shortcut's own icon, and app.ico does
            // not exist; the result still depends on the target.
            Fixtures.MakeShortcut(temp["app.lnk"], temp["app.exe"], "", temp["app.exe"]);
            Fixtures.MakeShortcut(temp["gone.lnk"], temp["gone.exe"], "", temp["app.exe"]);
            File.WriteAllText(temp["broken.lnk"], "not a shortcut");

            Assert.True(ShortcutHandler.CheckShortcutIsProper(temp["app.lnk"], temp["app.ico"], true));
            // A missing file, a target that is gone, and a file that holds no shortcut each make
            // the check fail.
            Assert.False(ShortcutHandler.CheckShortcutIsProper(temp["missing.lnk"], temp["app.exe"], true));
            Assert.False(ShortcutHandler.CheckShortcutIsProper(temp["gone.lnk"], temp["app.exe"], true));
            Assert.False(ShortcutHandler.CheckShortcutIsProper(temp["broken.lnk"], temp["app.exe"], true));
        }

        [Fact]
        public void CheckShortcutIsProperAsksToInstallAShortcutInAWritableFolder()
        {
            using var temp = new TempFolder();
            string shortcut = temp[@"Programs\Lanrora\app.lnk"];

            // With the last argument false and no shortcut present, the check fails but still
            // creates the shortcut's folder. No .lnk is written.
            Assert.False(ShortcutHandler.CheckShortcutIsProper(shortcut, temp["app.ico"], false));
            Assert.True(Directory.Exists(temp[@"Programs\Lanrora"]));
            Assert.False(File.Exists(shortcut));
        }
    }
}
