/*
 * Declares the COM and shell32 interop used to create, read and save shell shortcut files. A
 * caller creates a CShellLink, casts it to IShellLinkW to set or read its fields, and then casts
 * the same object to IPersistFile to Load or Save the .lnk file. Each cast is a QueryInterface on
 * that one COM object. The struct and the two flag enums only shape the arguments of
 * IShellLinkW.GetPath and Resolve.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Lanrora.Install.WinAPI
{
    /// <summary>
    /// The shell's ShellLink object and the shell32 calls the installer makes. COM calls by vtable
    /// slot, so each interface declares every method in the order the Windows SDK gives.
    /// </summary>
    internal static class UnsafeNativeMethods
    {
        /// <summary>
        /// A ComImport class with an empty body: new on it creates the COM object for the given
        /// class ID, and a cast to one of the interfaces below queries that object for the
        /// interface.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        internal class CShellLink
        {
        }

        /// <summary>
        /// With InterfaceIsIUnknown the vtable holds the three IUnknown slots followed by these
        /// methods in declared order. Inserting, removing or reordering a line here shifts every
        /// later call onto the wrong native method.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IShellLinkW
        {
            /// <summary>
            /// cch is the capacity the caller gave the StringBuilder, counted in characters. The
            /// native side writes at most that many characters, including the terminator, so a
            /// builder smaller than cch can be overrun.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, out WIN32_FIND_DATAW pfd, SLGP_FLAGS fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out uint piShowCmd);
            void SetShowCmd(uint iShowCmd);
            /// <summary>
            /// The icon path comes back through the builder, and the icon's index inside that file
            /// comes back separately through piIcon.
            /// </summary>
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, SLR_FLAGS fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// GetClassID comes first because IPersistFile extends IPersist, whose single method sits
        /// in the vtable before these.
        /// </summary>
        [ComImport]
        [Guid("0000010b-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IPersistFile
        {
            void GetClassID(out Guid pClassID);
            /// <summary>
            /// PreserveSig hands back the raw HRESULT. S_OK means the object changed since the last
            /// save and S_FALSE means it did not. Without it, both success codes would fold into a
            /// void return and the difference would be lost.
            /// </summary>
            [PreserveSig]
            int IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
            void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
            void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
        }

        /// <summary>
        /// With the Unicode character set, each ByValTStr field becomes an inline UTF-16 array of
        /// SizeConst characters, so the managed layout matches the native wide structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WIN32_FIND_DATAW
        {
            public uint dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [Flags]
        internal enum SLGP_FLAGS
        {
            SLGP_UNCPRIORITY = 0x2,
            SLGP_RAWPATH = 0x4,
        }

        [Flags]
        internal enum SLR_FLAGS
        {
            SLR_NO_UI = 0x1,
        }

        /// <summary>
        /// Declared void, so neither a result nor an error code reaches the caller.
        /// </summary>
        [DllImport("shell32.dll")]
        internal static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    }
}
