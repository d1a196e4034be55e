using System.Runtime.InteropServices;

namespace SapAddOnsLauncher
{
    static partial class ShellLink
    {
        /// <summary>
        /// The shell's link object (CLSID_ShellLink). Creating it makes the COM object; the casts
        /// in Create and Target query it for IShellLinkW and IPersistFile, so it needs no members.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLinkObject
        {
        }
    }
}
