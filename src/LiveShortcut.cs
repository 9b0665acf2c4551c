namespace Lanrora.Install
{
    /// <summary>
    /// A shortcut's fields as read by LiveShortcutProvider, or empty for one not yet on disk.
    /// </summary>
    public class LiveShortcut : IShortcut
    {
        public LiveShortcut(string location)
        {
            Location = location;
        }

        public string Location { get; private set; }
        public string Arguments { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string IconLocation { get; set; } = string.Empty;
        public string TargetPath { get; set; } = string.Empty;
        public string WorkingDirectory { get; set; } = string.Empty;
        public WindowStyle WindowStyle { get; set; } = WindowStyle.Normal;
    }
}
