using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Lanrora.Logger;

namespace Lanrora.Install
{
    /// <summary>
    /// Immutable two-value holder returned by the StringEx chop methods; the setters are private,
    /// so both parts are fixed once built.
    /// </summary>
    public class Pair<F, S>
    {
        public F Fst { get; private set; }

        public S Snd { get; private set; }

        public Pair(F first, S second)
        {
            Fst = first;
            Snd = second;
        }
    }

    /// <summary>
    /// Each call is forwarded to the wrapped RegistryKey, so it behaves like the real registry.
    /// </summary>
    class LiveRegistryKey : IRegistryKey
    {
        /// <summary>
        /// The registry key being wrapped.
        /// </summary>
        private RegistryKey internalKey;

        /// <summary>
        /// Wraps a RegistryKey to be used by the rest of the program.
        /// </summary>
        /// <param name="internalKey">RegistryKey to wrap.</param>
        internal LiveRegistryKey(RegistryKey internalKey)
        {
            if (internalKey == null)
                Tracer.Install.AssertFailed("RegistryKey null");
            this.internalKey = internalKey;
        }

        public IRegistryKey CreateSubKey(string subkey)
        {
            return new LiveRegistryKey(internalKey.CreateSubKey(subkey));
        }

        public IRegistryKey OpenSubKey(string name)
        {
            RegistryKey key = internalKey.OpenSubKey(name);
            // A missing subkey yields null rather than a wrapper, so callers must test the result.
            if (key == null)
                return null;
            else
                return new LiveRegistryKey(key);
        }

        public IRegistryKey OpenSubKey(string name, bool writeable)
        {
            RegistryKey key = internalKey.OpenSubKey(name, writeable);
            if (key == null)
                return null;
            else
                return new LiveRegistryKey(key);
        }

        public void SetValue(string name, object value)
        {
            internalKey.SetValue(name, value);
        }
        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            internalKey.SetValue(name, value, valueKind);
        }

        /// <summary>
        /// A null value removes the entry instead of storing it, and passing false means removing
        /// an absent value is not an error.
        /// </summary>
        public void SetOrDeleteValue(string name, object value)
        {
            if (value == null)
                DeleteValue(name, false);
            else
                SetValue(name, value);
        }

        public object GetValue(string name)
        {
            return internalKey.GetValue(name);
        }

        public object GetValue(string name, object defaultValue)
        {
            return internalKey.GetValue(name, defaultValue);
        }

        public RegistryValueKind GetValueKind(string name)
        {
            return internalKey.GetValueKind(name);
        }

        public void DeleteValue(string name)
        {
            internalKey.DeleteValue(name);
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            internalKey.DeleteValue(name, throwOnMissingValue);
        }

        public string[] GetSubKeyNames()
        {
            return internalKey.GetSubKeyNames();
        }

        /// <summary>
        /// Opens read-only and closes the handle at once, so the check leaves no key open.
        /// </summary>
        public bool HasSubKey(string name)
        {
            RegistryKey key = internalKey.OpenSubKey(name, false);
            if (key == null)
                return false;
            key.Close();
            return true;
        }

        void IDisposable.Dispose()
        {
            internalKey.Dispose();
        }

        public void Close()
        {
            internalKey.Close();
        }

        public object GetValue(string name, object defaultValue, RegistryValueOptions options)
        {
            return internalKey.GetValue(name, defaultValue, options);
        }

        /// <summary>
        /// Any exception, including one for a missing subkey, is discarded, so callers cannot tell
        /// whether the tree was removed.
        /// </summary>
        public void DeleteSubKeyTree(string name)
        {
            try
            {
                internalKey.DeleteSubKeyTree(name);
            }
            catch (Exception)
            {
            }
        }

        public int ValueCount
        {
            get { return internalKey.ValueCount; }
        }

        public int SubKeyCount 
        {
            get { return internalKey.SubKeyCount; }
        }

        /// <summary>
        /// Passes false so a missing subkey is ignored, unlike RegistryKey.DeleteSubKey(string),
        /// which throws.
        /// </summary>
        public void DeleteSubKey(string subkey)
        {
            internalKey.DeleteSubKey(subkey, false);
        }

        public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
        {
            internalKey.DeleteSubKey(subkey, throwOnMissingSubKey);
        }

        public string[] GetValueNames()
        {
            if (internalKey == null)
                return new string[0];
            else
                return internalKey.GetValueNames();
        }
    }

    public static class StringEx
    {
        /// <summary>
        /// Splits at the first separator and drops it: "a=b=c" with '=' gives ("a", "b=c"). Without
        /// a separator the whole string comes first, ("abc", ""). Null gives ("", "").
        /// </summary>
        public static Pair<string, string> Chop(this string s, char separator)
        {
            if (s == null)
                return new Pair<string, string>("", "");
            var index = s.IndexOf(separator);
            if (index < 0 || index == s.Length)
                return new Pair<string, string>(s, "");
            return new Pair<string, string>(
                s.Substring(0, index),
                s.Substring(index + 1));
        }

        /// <summary>
        /// Splits at the last separator: "a.b.c" with '.' gives ("a.b", "c"). Unlike Chop, a string
        /// without the separator comes second, ("", "abc").
        /// </summary>
        public static Pair<string, string> ChopLast(this string s, char separator)
        {
            if (s == null)
                return new Pair<string, string>("", "");
            var index = s.LastIndexOf(separator);
            if (index < 0 )
                return new Pair<string, string>("", s);
            if (index == s.Length)
                return new Pair<string, string>(s, "");
            return new Pair<string, string>(
                s.Substring(0, index),
                s.Substring(index + 1));
        }
    }

    namespace Extensions
    {
        static class IEnumerableEx
        {
            /// <summary>
            /// Returns distinct elements from a sequence by using the supplied <see cref="IEqualityComparer{T}"/> to test for equality. 
            /// </summary>
            /// <typeparam name="T">The type of the elements of source.</typeparam>
            /// <param name="sequence">The sequence to remove duplicate elements from.</param>
            /// <param name="comparer">The <see cref="Func{T,T,bool}"/> to use to compare values.</param>
            /// <returns>An <see cref="IEnumerable{T}"/> that contains distinct elements from the source sequence.</returns>
            public static IEnumerable<T> Distinct<T>(this IEnumerable<T> sequence, Func<T, T, bool> comparer)
            {
                return Enumerable.Distinct(sequence, new ComparerObject<T>(comparer));
            }

            // To support Distinct and other LINQ-like methods with arbitrary lambdas.
            class ComparerObject<T> : IEqualityComparer<T>
            {
                private Func<T, T, bool> comparer;
                public ComparerObject(Func<T, T, bool> comparer)
                {
                    this.comparer = comparer;
                }
                public bool Equals(T x, T y)
                {
                    return comparer(x, y);
                }
                /// <summary>
                /// One hash for every element, so Distinct hands each pair to the lambda.
                /// </summary>
                public int GetHashCode(T obj)
                {
                    return 0;
                }
            }

            /// <summary>
            /// Iterates over the sequence adding the value to the start of the results sequence.
            /// </summary>
            /// <typeparam name="T">The type of the elements of source.</typeparam>
            /// <param name="sequence">The sequence to add elements to.</param>
            /// <param name="value">The element to be added</param>
            /// <returns>An <see cref="IEnumerable{T}"/> that contains the prepended element and the source sequence.</returns>
            public static IEnumerable<T> Prepend<T>(this IEnumerable<T> sequence, T value)
            {
                // Runs deferred: nothing happens until enumeration, and the source is read only
                // after the prepended value has been yielded.
                yield return value;
                foreach (var item in sequence)
                    yield return item;
            }
        }
    }
}
