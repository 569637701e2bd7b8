/*
 * Captures one monitor or window through Windows.Graphics.Capture on Win2D's shared Direct3D
 * device. The capture item comes from the monitor or window handle through the WinRT interop
 * interface, as ShareInterop reaches DataTransferManager. Each arriving frame, at most fps of them
 * a second, is read back into Latest as BGRA, drawn down to fit the programme when it is larger.
 * Closed is raised once when the shared window or monitor goes away. Targets lists what can be
 * shared with plain Win32 enumeration.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Graphics.Canvas;
using TvBroadcaster.Media;
using TvBroadcaster.Media.Video;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;

namespace TvBroadcaster.App.Capture;

/// <summary>A shared monitor or window as a picture source for the programme.</summary>
public sealed class ScreenSource : IDisposable
{
    private const DirectXPixelFormat Format = DirectXPixelFormat.B8G8R8A8UIntNormalized;

    private readonly object _gate = new();
    private readonly long _frameUs;
    private readonly int _width, _height;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private SizeInt32 _size;
    private long _lastUs;
    private int _closed;
    private VideoFrame? _latest;

    /// <summary>Windows 10 1903 and later can capture.</summary>
    public static bool Supported => GraphicsCaptureSession.IsSupported();

    public ShareTarget Target { get; }
    /// <summary>The newest captured picture; null until the first one arrives.</summary>
    public VideoFrame? Latest => Volatile.Read(ref _latest);
    /// <summary>The shared window was closed or the monitor went away.</summary>
    public event Action? Closed;

    /// <param name="width">The programme's size: larger captures are drawn down to fit it.</param>
    public ScreenSource(ShareTarget target, int fps, int width, int height)
    {
        Target = target;
        _frameUs = 1_000_000 / Math.Max(1, fps);
        _width = width;
        _height = height;
    }

    public void Start()
    {
        _item = CreateItem(Target);
        _item.Closed += (_, _) => { if (Interlocked.Exchange(ref _closed, 1) == 0) Closed?.Invoke(); };
        _size = _item.Size;
        // Free-threaded: frames arrive on a pool thread, never waiting for the UI.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(CanvasDevice.GetSharedDevice(), Format, 2, _size);
        _pool.FrameArrived += OnFrameArrived;
        _session = _pool.CreateCaptureSession(_item);
        _session.StartCapture();
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool pool, object args)
    {
        lock (_gate)
        {
            // After Dispose the pool is closed: no frame is taken from it.
            if (_pool is null) return;
            using var frame = pool.TryGetNextFrame();
            if (frame is null) return;
            // A window resized since the pool was made: the pool follows it from the next frame.
            if (frame.ContentSize.Width != _size.Width || frame.ContentSize.Height != _size.Height)
            {
                _size = frame.ContentSize;
                pool.Recreate(CanvasDevice.GetSharedDevice(), Format, 2, _size);
            }
            // Frames come as fast as the screen changes; only fps of them a second are read.
            var now = Clock.NowUs;
            if (now - _lastUs < _frameUs) return;
            _lastUs = now;

            var device = CanvasDevice.GetSharedDevice();
            using var bitmap = CanvasBitmap.CreateFromDirect3D11Surface(device, frame.Surface);
            var size = bitmap.SizeInPixels;
            int w = (int)size.Width, h = (int)size.Height;
            if (w < 2 || h < 2) return;
            // A 3840×2160 screen for a 1280×720 programme is read at a third of its size, which
            // keeps the copy and the compositor's work to what the programme can show.
            float scale = Math.Min(1f, Math.Min((float)_width / w, (float)_height / h));
            if (scale >= 1f)
            {
                Volatile.Write(ref _latest, new VideoFrame(bitmap.GetPixelBytes(), w, h, now));
                return;
            }
            int dw = Math.Max(2, (int)(w * scale)), dh = Math.Max(2, (int)(h * scale));
            using var target = new CanvasRenderTarget(device, dw, dh, 96);
            using (var ds = target.CreateDrawingSession())
            {
                ds.Transform = Matrix3x2.CreateScale(scale);
                ds.DrawImage(bitmap, 0, 0);
            }
            Volatile.Write(ref _latest, new VideoFrame(target.GetPixelBytes(), dw, dh, now));
        }
    }

    public void Dispose()
    {
        // A source no longer shown can't report its window closing (it may be another share's).
        Interlocked.Exchange(ref _closed, 1);
        lock (_gate)
        {
            if (_pool is not null) _pool.FrameArrived -= OnFrameArrived;
            _session?.Dispose();
            _pool?.Dispose();
            _session = null;
            _pool = null;
            _item = null;
        }
    }

    // ---- what can be shared ----------------------------------------------------------------

    /// <summary>
    /// The monitors ("Screen 1", "Screen 2" …), then the visible top-level windows that have a
    /// title, leaving out <paramref name="ownWindow"/>, tool windows and hidden (cloaked) ones.
    /// </summary>
    public static IEnumerable<ShareTarget> Targets(nint ownWindow)
    {
        var list = new List<ShareTarget>();
        EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref Rect r, nint _) =>
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            bool main = GetMonitorInfo(monitor, ref info) && (info.Flags & 1) != 0;
            list.Add(new ShareTarget($"Screen {list.Count + 1}",
                $"{r.Right - r.Left} × {r.Bottom - r.Top}" + (main ? " · main" : ""), monitor, 0));
            return true;
        }, 0);
        EnumWindows((window, _) =>
        {
            if (window == ownWindow || !IsWindowVisible(window) || GetWindow(window, 4) != 0
                || (GetWindowLong(window, -20) & 0x80) != 0) return true;   // owned, or a tool window
            if (DwmGetWindowAttribute(window, 14, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            int length = GetWindowTextLength(window);
            if (length == 0) return true;
            var title = new StringBuilder(length + 1);
            GetWindowText(window, title, title.Capacity);
            list.Add(new ShareTarget(title.ToString(), "", 0, window));
            return true;
        }, 0);
        return list;
    }

    private static readonly Guid ItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow([In] nint window, [In] ref Guid riid);
        nint CreateForMonitor([In] nint monitor, [In] ref Guid riid);
    }

    private static GraphicsCaptureItem CreateItem(ShareTarget target)
    {
        var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(
            WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem",
                typeof(IGraphicsCaptureItemInterop).GUID).ThisPtr);
        Guid iid = ItemIid;
        nint p = target.IsWindow ? interop.CreateForWindow(target.Window, ref iid) : interop.CreateForMonitor(target.Monitor, ref iid);
        // As in ShareInterop: wrap the pointer, then release the reference the call returned.
        try { return GraphicsCaptureItem.FromAbi(p); }
        finally { Marshal.Release(p); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }

    private delegate bool MonitorProc(nint monitor, nint hdc, ref Rect rect, nint data);
    private delegate bool WindowProc(nint window, nint data);

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorProc proc, nint data);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowProc proc, nint data);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int max);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
}
