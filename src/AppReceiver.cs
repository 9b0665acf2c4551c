using System;
using System.IO;

namespace Lanrora.BaseClassLibrary.Shims
{
    /// <summary>
    /// Removes shortcuts that the platform pinned on its own and does not expose for removal.
    /// </summary>
    public static class AppReceiver
    {
        /// <summary>
        /// Deletes a shortcut pinned under a "User Pinned" folder and returns true; any other
        /// shortcut is left to the caller and false is returned.
        /// </summary>
        public static bool FlushPinnedShortcut(string location)
        {
            if (location.IndexOf(@"\User Pinned\", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            File.Delete(location);
            return true;
        }
    }
}
