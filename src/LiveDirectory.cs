using System.IO;

namespace Lanrora.Install
{
    /// <summary>
    /// Passes every call straight to System.IO.Directory; exceptions propagate to the caller unchanged.
    /// </summary>
    public class LiveDirectory : IDirectory
    {
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
