/*
 * Collects full paths in the order they are added, next to a separately set executable path, and
 * enumerates them lazily; ExePath appears in the enumeration only if also added.
 */
using System.Collections;
using System.Collections.Generic;

namespace Lanrora.Install
{
    public class LauncherFileList : IEnumerable<string>
    {
        public string ExePath { get; set; }

        private readonly List<string> _allCreatedFiles = new List<string>();

        /// <summary>
        /// Duplicates and nulls are stored as given; nothing checks that the path exists.
        /// </summary>
        public void Add(string fullPath)
        {
            _allCreatedFiles.Add(fullPath);
        }

        public IEnumerator<string> GetEnumerator()
        {
            foreach (var file in _allCreatedFiles)
            {
                yield return file;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
