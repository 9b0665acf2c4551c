using System;
using System.IO;
using Lanrora.Logger;

namespace Lanrora.Install
{
    public class ShortcutHandler
    {
        /// <summary>
        /// Returns true when the shortcut needs no (re)install: either it is valid, or it cannot be
        /// created in that folder.
        /// </summary>
        public static bool CheckShortcutIsProper(string pathOfShortcut, string pathOfIco, bool isShortcutPreviouslyInstalled)
        {
            if (isShortcutPreviouslyInstalled)
            {
                // File doesn't exist, therefore shortcut improper.
                if (!File.Exists(pathOfShortcut)) return false;

                try
                {
                    // If there's a problem with opening the file, then consider it an
                    // improper shortcut - recreate.
                    var shortcut = Env.Shortcuts.CreateOrOpen(pathOfShortcut);
                    // A missing or dangling target makes the shortcut improper, whatever the icon
                    // state.
                    if (string.IsNullOrEmpty(shortcut.TargetPath) ||
                        !File.Exists(shortcut.TargetPath)) return false;

                    // Either the icon the shortcut points at or the expected icon file is enough.
                    return File.Exists(shortcut.IconLocation) || File.Exists(pathOfIco);
                }
                catch (Exception x)
                {
                    Tracer.Install.Error(x, "Exception in opening shortcut {0}", pathOfShortcut);

                    // Not proper, whatever the icon file: recreate.
                    return false;
                }
            }
            else
            {
                // Try creating a dummy file to check if it is permissible to
                // create a shortcut at that folder.
                try
                {
                    // Missing parent folders are created so that the probe below tests write
                    // permission, not folder existence.
                    if (!Env.Directory.Exists(Path.GetDirectoryName(pathOfShortcut)))
                        Env.Directory.CreateDirectory(Path.GetDirectoryName(pathOfShortcut));

                    // Creating the file overwrites an existing one of the same name, so this
                    // branch assumes no shortcut is there yet.
                    using (File.Create(pathOfShortcut))
                    {
                        Tracer.Install.Trace("Dummy shortcut created successfully {0} and mark it for reinstallation",
                            pathOfShortcut);
                    }

                    // Delete the dummy shortcut. That shortcut will be created later
                    // during the actual install process.
                    File.Delete(pathOfShortcut);

                    // Writable location: report improper so the installer creates the shortcut.
                    return false; // needs (re)installation
                }
                catch (Exception x)
                {
                    Tracer.Install.Error(x, "Exception during creating dummy shortcut");
                    // Any failure to write here is treated as "proper" so that no install is
                    // attempted in an unwritable place.
                    return true; // cannot be created here
                }
            }
        }
    }
}
