using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Windows.Foundation;
using WinRT.Interop;

namespace DalmeTix;

/// <summary>
/// The Win32 side of the borderless, full-screen map window: a see-through surface, and a window
/// region so that only the municipalities and the listed rectangles show and take input.
/// </summary>
internal sealed class TransparentMapWindow : IDisposable
{
    private const int DwmBlurBehindEnable = 1, DwmBlurBehindRegion = 2, Winding = 2, CombineOr = 2;
    private readonly IntPtr handle;
    private IntPtr emptyRegion;

    internal TransparentMapWindow(Window window) => handle = WindowNative.GetWindowHandle(window);

    /// <summary>
    /// Blur-behind with an empty blur region lets the surface keep its alpha without blurring, so
    /// what the transparent backdrop leaves unpainted is see-through; false makes it opaque again.
    /// </summary>
    internal void SetTransparent(bool transparent)
    {
        if (emptyRegion == IntPtr.Zero) emptyRegion = CreateRectRgn(-2, -2, -1, -1);
        var blur = new BlurBehind { Flags = DwmBlurBehindEnable | DwmBlurBehindRegion, Enable = transparent, Region = emptyRegion };
        DwmEnableBlurBehindWindow(handle, ref blur);
    }

    /// <summary>
    /// Clips the window to the rings (winding fill) with the rectangles added; the points are device
    /// independent pixels of the client area, scaled here by the window's DPI.
    /// </summary>
    internal void SetShape(IEnumerable<List<Point>> rings, List<Rect> rectangles)
    {
        var scale = GetDpiForWindow(handle) / 96.0;
        var polygons = rings.Where(ring => ring.Count >= 3).ToList();
        var points = polygons.SelectMany(ring => ring).Select(p => new NativePoint((int)Math.Round(p.X * scale), (int)Math.Round(p.Y * scale))).ToArray();
        var counts = polygons.Select(ring => ring.Count).ToArray();
        var region = counts.Length > 0 ? CreatePolyPolygonRgn(points, counts, counts.Length, Winding) : CreateRectRgn(0, 0, 0, 0);
        foreach (var rectangle in rectangles)
        {
            var part = CreateRectRgn((int)Math.Floor(rectangle.Left * scale), (int)Math.Floor(rectangle.Top * scale), (int)Math.Ceiling(rectangle.Right * scale), (int)Math.Ceiling(rectangle.Bottom * scale));
            CombineRgn(region, region, part, CombineOr);
            DeleteObject(part);
        }
        // Once set, the region belongs to the system; it is freed here only when it was refused.
        if (SetWindowRgn(handle, region, true) == 0) DeleteObject(region);
    }

    internal void ClearShape() => SetWindowRgn(handle, IntPtr.Zero, true);

    public void Dispose()
    {
        if (emptyRegion == IntPtr.Zero) return;
        DeleteObject(emptyRegion);
        emptyRegion = IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BlurBehind
    {
        public int Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool Enable;
        public IntPtr Region;
        [MarshalAs(UnmanagedType.Bool)] public bool TransitionOnMaximized;
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct NativePoint(int X, int Y);

    [DllImport("dwmapi.dll")] private static extern int DwmEnableBlurBehindWindow(IntPtr window, ref BlurBehind blurBehind);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern int SetWindowRgn(IntPtr window, IntPtr region, bool redraw);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] private static extern IntPtr CreatePolyPolygonRgn(NativePoint[] points, int[] counts, int polygonCount, int fillMode);
    [DllImport("gdi32.dll")] private static extern int CombineRgn(IntPtr destination, IntPtr first, IntPtr second, int mode);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
}
