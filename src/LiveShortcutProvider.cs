/*
 * Reads, lists and deletes Windows .lnk shortcuts through the shell's COM link object. Open loads
 * a file and copies its arguments, description, icon path, target, working directory and show
 * command into a LiveShortcut. GetShortcuts feeds GetShortcutFiles results into Open and skips any
 * that fail. GetShortcutFiles tries a direct search, then start-menu redirects, then a per-folder
 * walk. Delete removes a shortcut and waits until it is gone, logging rather than throwing on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lanrora.Logger;
using Lanrora.Install.WinAPI;

namespace Lanrora.Install
{
    public class LiveShortcutProvider : IShortcutProvider
    {
        /// <summary>
        /// Character count passed as both the buffer capacity and the size limit to every
        /// shell-link getter.
        /// </summary>
        private const int MAX_PATH = 260;

        private readonly bool Resolve; // re-resolve shortcut path if it's moved

        /// <summary>
        /// Passing false skips Resolve in Open, so a moved target is reported as stored; the
        /// parameterless constructor resolves.
        /// </summary>
        public LiveShortcutProvider(bool Resolve)
        {
            this.Resolve = Resolve;
        }

        public LiveShortcutProvider()
        {
            Resolve = true;
        }

        /// <summary>
        /// An existing file is read through Open; otherwise a fresh LiveShortcut is returned and
        /// nothing is written to disk.
        /// </summary>
        public IShortcut CreateOrOpen(string pathname)
        {
            if (File.Exists(pathname)) return Open(pathname);
            return Create(pathname);
        }

        public IShortcut Open(string Filepath)
        {
            LiveShortcut shortcut = new LiveShortcut(Filepath);
            UnsafeNativeMethods.IShellLinkW link = (UnsafeNativeMethods.IShellLinkW)new UnsafeNativeMethods.CShellLink();

            ((UnsafeNativeMethods.IPersistFile)link).Load(Filepath, 0);
            if (Resolve)
                link.Resolve(IntPtr.Zero, UnsafeNativeMethods.SLR_FLAGS.SLR_NO_UI);

            // One builder is reused for every getter below; each call overwrites it, so each value
            // is copied out with ToString before the next call.
            StringBuilder argBuilder = new StringBuilder(MAX_PATH, MAX_PATH);
            link.GetArguments(argBuilder, MAX_PATH);
            shortcut.Arguments = argBuilder.ToString();

            // A failing description read leaves the shortcut usable with an empty description
            // instead of failing the whole Open.
            try
            {
                link.GetDescription(argBuilder, MAX_PATH);
                shortcut.Description = argBuilder.ToString();
            }
            catch (Exception)
            {
                shortcut.Description = string.Empty;
            }

            int pIconId;
            link.GetIconLocation(argBuilder, MAX_PATH, out pIconId);
            shortcut.IconLocation = argBuilder.ToString();

            UnsafeNativeMethods.WIN32_FIND_DATAW data;
            // The find data filled in here is not used; only the path string is kept.
            link.GetPath(argBuilder, MAX_PATH,
                        out data, UnsafeNativeMethods.SLGP_FLAGS.SLGP_UNCPRIORITY);
            shortcut.TargetPath = argBuilder.ToString();

            link.GetWorkingDirectory(argBuilder, MAX_PATH);
            shortcut.WorkingDirectory = argBuilder.ToString();

            uint windowStyle = 0;
            link.GetShowCmd(out windowStyle);
            // The raw show command value is cast to WindowStyle unchecked, so an unmapped value
            // passes through as a number.
            shortcut.WindowStyle = (WindowStyle)windowStyle;

            return shortcut;
        }

        private IShortcut Create(string pathname)
        {
            return new LiveShortcut(pathname);
        }

        public IEnumerable<IShortcut> GetShortcuts(string parentFolder)
        {
            return GetShortcuts(parentFolder, SearchOption.TopDirectoryOnly);
        }

        public IEnumerable<IShortcut> GetShortcuts(string parentFolder, SearchOption searchOption)
        {
            foreach (string file in GetShortcutFiles(parentFolder, searchOption))
            {
                // Any case, as the file search itself matches ".LNK" too.
                if (!file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    continue;

                // GetFiles results already contain the folder; when they are rooted, Path.Combine
                // returns them unchanged.
                string shortcutFile = Path.Combine(parentFolder, file);
                IShortcut shortcut = null;

                try
                {
                    shortcut = Open(shortcutFile);
                }
                catch (Exception x)
                {
                    // A shortcut that cannot be opened is logged and skipped, so one bad file does
                    // not end the enumeration.
                    Tracer.Install.UninterestingError(x, "Could not open shortcut at {0}", shortcutFile);
                }

                if (shortcut != null)
                    yield return shortcut;
            }
        }

        public IEnumerable<string> GetShortcutFiles(string parentFolder, SearchOption searchOption)
        {
            // Best: use the current Windows API
            try
            {
                Tracer.Install.Trace("GetShortcutFiles  from directory" + parentFolder + " with search option" + searchOption.ToString());
                // GetFiles builds the whole array before returning, so access errors surface
                // inside this try and lead to the fallbacks below.
                return Directory.GetFiles(parentFolder, "*.lnk", searchOption);
            }
            catch (Exception x)
            {
                Tracer.Install.Error(x, "Error - ignore");
            }

            // If it failed because of the familiar problerm with UAC and
            // Vista redirecting the folders to a different place, see if the
            // folder happens to be the start menu, in which case do a hack
            // to fix it.
            try
            {
                // When the folder is the start menu, its Programs folder is searched instead, with
                // the same search option.
                if (parentFolder.Equals(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), StringComparison.OrdinalIgnoreCase))
                {
                    return Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "*.lnk",
                                               searchOption);
                }

            }
            catch (Exception x)
            {
                Tracer.Install.Error(x, "Error - ignore");
            }

            // If it failed because of the familiar problerm with UAC and
            // Vista redirecting the folders to a different place, see if the
            // folder happens to be the AllUsersStartMenu, in which case do a hack
            // to fix it.
            try
            {
                string allUsersStartMenuDir = Utils.GetAllUsersStartMenuDir();
                if (parentFolder.Equals(allUsersStartMenuDir, StringComparison.OrdinalIgnoreCase))
                {
                    return Directory.GetFiles(Utils.GetAllUsersProgramsDir(), "*.lnk",
                                               searchOption);
                }

            }
            catch (Exception x)
            {
                Tracer.Install.Error(x, "Error - ignore");
            }

            return GetShortcutFilesBestEffort(parentFolder, searchOption);
        }

        /// <summary>
        /// Yields top-level .lnk files first, then recurses into each subfolder when searching all
        /// directories; a folder whose listing throws contributes nothing but does not stop the
        /// walk.
        /// </summary>
        private IEnumerable<string> GetShortcutFilesBestEffort(string parentFolder, SearchOption searchOption)
        {
            string[] files;
            try
            {
                // Always top level only; deeper folders go through the recursion below, so one
                // failing subfolder cannot abort the rest.
                files = Directory.GetFiles(parentFolder, "*.lnk", SearchOption.TopDirectoryOnly);
            }
            catch (Exception)
            {
                files = null;
            }

            if (files != null)
            {
                foreach (string file in files)
                    yield return file;
            }

            if (searchOption == SearchOption.TopDirectoryOnly)
                yield break;

            string[] subDirs;
            try
            {
                subDirs = Directory.GetDirectories(parentFolder);
            }
            catch (Exception)
            {
                subDirs = null;
            }

            if (subDirs != null)
            {
                foreach (string subDir in subDirs)
                {
                    foreach (string file in GetShortcutFilesBestEffort(subDir, searchOption))
                        yield return file;
                }
            }
        }

        public void Delete(IShortcut shortcut)
        {
            // Win8696593: Some platforms automatically create, but don't expose quicklaunch programmatically. 
            // In that case, we need to take special measures to remove the shortcut
            bool weDidTheRemoval = false;
            try
            {
                // The match is case-sensitive, so a path spelled differently goes straight to
                // File.Delete.
                if (shortcut.Location.Contains("Quick Launch"))
                {
                    weDidTheRemoval = Lanrora.BaseClassLibrary.Shims.AppReceiver.FlushPinnedShortcut(shortcut.Location);
                }
                // Runs when the path is not a quick launch one or the shim returns false.
                if (weDidTheRemoval == false)
                {
                    File.Delete(shortcut.Location);
                }
                // Polls through Env.File until the file is reported absent before returning.
                Utils.WaitFileSystemOperationUsingPolling(() => { return !Env.File.Exists(shortcut.Location); }, "delete shortcut " + shortcut.Location);
            }
            catch (UnauthorizedAccessException x)
            {
                Tracer.Install.Error(x, "Access to the path '{0}' is denied.", shortcut.Location);
            }
            catch (Exception x)
            {
                // Failures inside the try are only logged; callers get no signal that the shortcut
                // may still exist.
                Tracer.Install.Error(x, "An error occurred while trying to delete the shortcut at '{0}'.", shortcut.Location);
            }
        }
    }
}
