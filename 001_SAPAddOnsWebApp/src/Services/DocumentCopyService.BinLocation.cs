/*
 * Nests a private struct in DocumentCopyService holding one bin string.
 */
using System.Runtime.InteropServices;

namespace SAP_AddOns_WebApp.Services;

public sealed partial class DocumentCopyService
{
    /// <summary>
    /// Auto layout lets the runtime order fields, so this struct cannot be marshaled.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct BinLocation
    {
        public string bin;
    }
}
