using System.IO;

namespace Lanrora.Install
{
    /// <summary>
    /// File operations behind Env.File, so another implementation can replace the file system.
    /// </summary>
    public interface IFile
    {
        void Delete(string path);
        bool Exists(string path);
        void Move(string from, string to);
        Stream OpenWrite(string path);
        Stream OpenRead(string path);
        Stream Create(string path);
        void WriteAllText(string path, string contents);
    }

    /// <summary>
    /// Folder operations behind Env.Directory.
    /// </summary>
    public interface IDirectory
    {
        bool Exists(string path);
        void CreateDirectory(string path);
    }
}
