using System.Collections.Generic;
using System.IO;

namespace Lanrora.Install
{
    /// <summary>
    /// Opens, finds and deletes shortcuts, so another implementation can replace the shell.
    /// </summary>
    public interface IShortcutProvider
    {
        IShortcut CreateOrOpen(string pathname);
        IShortcut Open(string Filepath);
        IEnumerable<IShortcut> GetShortcuts(string parentFolder);
        IEnumerable<IShortcut> GetShortcuts(string parentFolder, SearchOption searchOption);
        IEnumerable<string> GetShortcutFiles(string parentFolder, SearchOption searchOption);
        void Delete(IShortcut shortcut);
    }

    /// <summary>
    /// What a shortcut file holds; Location is the .lnk file itself.
    /// </summary>
    public interface IShortcut
    {
        string Location { get; }
        string Arguments { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        WindowStyle WindowStyle { get; set; }
    }

    /// <summary>
    /// The shell's show commands for a shortcut's window.
    /// </summary>
    public enum WindowStyle
    {
        Normal = 1,
        Maximized = 3,
        Minimized = 7,
    }
}
