/*
 * Implements IFile by passing each call straight to System.IO.File, adding no checks or error
 * handling, so callers see the framework's own exceptions.
 */
using System.IO;

namespace Lanrora.Install
{
    public class LiveFile : IFile
    {
        public void Delete(string path)
        {
            File.Delete(path);
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public void Move(string from, string to)
        {
            File.Move(@from, to);
        }

        /// <summary>
        /// Unlike Create below, OpenWrite keeps an existing file's bytes, so writing shorter
        /// content leaves the old tail in place.
        /// </summary>
        public Stream OpenWrite(string path)
        {
            return File.OpenWrite(path);
        }

        public Stream OpenRead(string path)
        {
            return File.OpenRead(path);
        }

        public Stream Create(string path)
        {
            return File.Create(path);
        }

        public void WriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents);
        }
    }
}
