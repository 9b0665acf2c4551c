using System;
using Microsoft.Win32;

namespace Lanrora.Install
{
    /// <summary>
    /// Allows fake implementation or access to the actual registry in a consistent way.
    /// </summary>
    public interface IRegistry
    {
        IRegistryKey CurrentUser { get; }

        IRegistryKey LocalMachine { get; }

        IRegistryKey ClassesRoot { get; }
    }

    /// <summary>
    /// A simple registry wrapper that implements the methods used in this project.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        int SubKeyCount { get; }
        IRegistryKey CreateSubKey(string subkey);
        /// <summary>
        /// Implementations return null, not an empty key, when the subkey does not exist.
        /// </summary>
        IRegistryKey OpenSubKey(string name);
        IRegistryKey OpenSubKey(string name, bool writeable);
        int ValueCount { get; }
        void SetValue(string name, object value);
        /// <summary>
        /// A null value deletes the entry, and a missing entry is not an error.
        /// </summary>
        void SetOrDeleteValue(string name, object value);
        void SetValue(string name, object value, RegistryValueKind valueKind);
        object GetValue(string name);
        object GetValue(string name, object defaultValue);
        object GetValue(string name, object defaultValue, RegistryValueOptions options);
        RegistryValueKind GetValueKind(string name);
        void DeleteValue(string name);
        void DeleteValue(string name, bool throwOnMissingValue);
        string[] GetSubKeyNames();
        string[] GetValueNames();
        void Close();
        /// <summary>
        /// The single-argument form does not throw when the subkey is missing.
        /// </summary>
        void DeleteSubKey(string subkey);
        void DeleteSubKey(string subkey, bool throwOnMissingSubKey);
        void DeleteSubKeyTree(string name);
        bool HasSubKey(string name);
    }
}
