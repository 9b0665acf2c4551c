/*
 * Holds process-wide, reassignable service objects for files, registry, directories, shortcuts and
 * installing; Installer reuses the InstallUtils object, and shortcuts are opened without
 * re-resolving.
 */
namespace Lanrora.Install
{
    public static class Env
    {
        public static IFile File = new LiveFile();
        public static IRegistry Registry = new LiveRegistry();
        public static IDirectory Directory = new LiveDirectory();
        public static IShortcutProvider Shortcuts = new LiveShortcutProvider(false);
        public static IInstallUtils InstallUtils = new Installer();
        public static IInstaller Installer = (IInstaller)InstallUtils;
    }
}
