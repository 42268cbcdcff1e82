/*
 * Declares the COM interop types the shell uses to list the applications that can open a file
 * extension. Program gets an IEnumAssocHandlers, pulls one IAssocHandler at a time from it, and
 * reads each handler's name, display name, icon and recommendation.
 */
using System;
using System.Runtime.InteropServices;

namespace OpenWithHelper
{
    internal enum ASSOC_FILTER
    {
        ASSOC_FILTER_NONE = 0,
        ASSOC_FILTER_RECOMMENDED = 1,
    }

    /// <summary>
    /// PreserveSig makes each method return its HRESULT as an int rather than throwing. The
    /// declaration order must match the native vtable, or calls land on the wrong method.
    /// </summary>
    [ComImport]
    [Guid("F04061AC-1659-4a3f-A954-775AA57FC083")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAssocHandler
    {
        [PreserveSig]
        int GetName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
        [PreserveSig]
        int GetUIName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
        [PreserveSig]
        int GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] out string ppszPath, out int pIndex);
        [PreserveSig]
        int IsRecommended();
        [PreserveSig]
        int MakeDefault([MarshalAs(UnmanagedType.LPWStr)] string pszDescription);
        [PreserveSig]
        int Invoke(IntPtr pdo);
        [PreserveSig]
        int CreateInvoker(IntPtr pdo, out IntPtr ppInvoker);
    }

    [ComImport]
    [Guid("973810ae-9599-4b88-9e4d-6ee98c9552da")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IEnumAssocHandlers
    {
        [PreserveSig]
        int Next(int celt, [MarshalAs(UnmanagedType.Interface)] out IAssocHandler rgelt, out int pceltFetched);
    }
}
