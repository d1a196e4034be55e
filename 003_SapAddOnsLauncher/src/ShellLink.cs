/*
 * Creates and reads Windows shortcut (.lnk) files through the shell's link COM object. Each call
 * makes a fresh object, drives it through IShellLinkW for the link's fields and through
 * IPersistFile to save or load the file, then releases it in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SapAddOnsLauncher
{
    // The .lnk is written with the shell's own COM API.
    static partial class ShellLink
    {
        /// <summary>
        /// COM calls these methods by slot position, so their order must match the interface's
        /// declared order, including the methods never used here. Removing or reordering one would
        /// make SetPath or GetPath reach the wrong entry.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, uint flags);
            void GetIDList(out IntPtr list);
            void SetIDList(IntPtr list);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder folder, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string folder);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int show);
            void SetShowCmd(int show);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string file, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
            void Resolve(IntPtr window, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>
        /// Sets the target, working folder, description and icon, then saves to path. COM failures
        /// propagate to the caller, but the object is still released.
        /// </summary>
        public static void Create(string path, string target, string workingFolder, string description)
        {
            IShellLinkW link = (IShellLinkW)new ShellLinkObject();
            try
            {
                link.SetPath(target);
                link.SetWorkingDirectory(workingFolder);
                link.SetDescription(description);
                // The shortcut shows the target's first icon.
                link.SetIconLocation(target, 0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(path, true);
            }
            finally { Marshal.FinalReleaseComObject(link); }
        }

        // The shortcut's target path, or "" when it cannot be read.
        public static string Target(string path)
        {
            IShellLinkW link = (IShellLinkW)new ShellLinkObject();
            try
            {
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(path, 0);
                // The buffer's capacity is passed as its size, so the two stay in step if the 1024
                // is changed.
                var target = new StringBuilder(1024);
                // A zero data pointer and zero flags ask only for the path string.
                link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
                return target.ToString();
            }
            catch (COMException) { return ""; }
            finally { Marshal.FinalReleaseComObject(link); }
        }
    }
}
