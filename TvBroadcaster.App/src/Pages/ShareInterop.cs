/*
 * Gets a share manager tied to a desktop window handle and opens the system share dialog for that
 * window. Both calls go through the COM interop interface of the WinRT activation factory.
 */
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;

namespace TvBroadcaster.App.Pages;

internal static class ShareInterop
{
    private static readonly Guid DtmIid = new("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");

    [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        nint GetForWindow([In] nint appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow(nint appWindow);
    }

    /// <summary>
    /// Each access asks the activation factory again and casts it to the interop interface; nothing
    /// is cached.
    /// </summary>
    private static IDataTransferManagerInterop Interop =>
        (IDataTransferManagerInterop)Marshal.GetObjectForIUnknown(
            WinRT.ActivationFactory.Get("Windows.ApplicationModel.DataTransfer.DataTransferManager",
                typeof(IDataTransferManagerInterop).GUID).ThisPtr);

    public static DataTransferManager GetForWindow(nint hwnd)
    {
        Guid iid = DtmIid;
        nint p = Interop.GetForWindow(hwnd, ref iid);
        // FromAbi wraps the raw pointer, and the finally releases the reference GetForWindow
        // returned, whether or not wrapping succeeds.
        try { return DataTransferManager.FromAbi(p); }
        finally { Marshal.Release(p); }
    }

    public static void ShowShareUIForWindow(nint hwnd) => Interop.ShowShareUIForWindow(hwnd);
}
