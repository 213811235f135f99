// Stands in for the Windows Script Host object model (COM type library IWshRuntimeLibrary, wshom.ocx), like
// IWshShortcut.cs beside it: the WshShell interface (IWshShell3) with the one member that ModulSystem calls.
// The object itself is the system's COM class, created from its CLSID; it is called through IDispatch by DispId.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{

    [ComImport]
    [Guid("41904400-BE18-11D3-A28B-00104BD35090")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell
    {
        [DispId(1002)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In] [MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

}
