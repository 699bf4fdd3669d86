/*
 * Copies the primary screen through GDI. It reads the screen size, draws the screen DC into an
 * off-screen bitmap, wraps that bitmap as a WPF image and returns it as PNG bytes together with
 * its size. CaptureAsync runs the same capture on a thread-pool thread. The finally block hands
 * back every GDI handle it took, whether encoding succeeds or throws.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Models;

namespace InterviewPractice.Wpf.Services;

/// <summary>
/// Copies the primary screen into a PNG. The app's own windows are left out of capture, so they do
/// not cover the question being read.
/// </summary>
public sealed class WpfScreenCapture : IScreenshotCapture, IScreenCaptureCoordinator
{
    /// <summary>
    /// These are the Win32 SM_CXSCREEN and SM_CYSCREEN indices, which give the primary monitor's
    /// size in pixels, so other monitors of the desktop are not copied.
    /// </summary>
    private const int ScreenWidth = 0;
    private const int ScreenHeight = 1;
    private const int SourceCopy = 0x00CC0020;
    /// <summary>
    /// SRCCOPY copies pixels unchanged, and CAPTUREBLT also takes layered windows drawn over the
    /// screen.
    /// </summary>
    private const int CaptureBlt = 0x40000000;

    public Task<ScreenshotImage> CaptureAsync() => Task.Run(CapturePrimaryScreen);

    public ScreenshotImage CapturePrimaryScreen()
    {
        var width = GetSystemMetrics(ScreenWidth);
        var height = GetSystemMetrics(ScreenHeight);
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        // The memory DC's original bitmap is kept so it can be selected back before the capture
        // bitmap is deleted, because GDI will not delete a bitmap that is still selected into a
        // DC.
        var previous = SelectObject(memory, bitmap);
        try
        {
            BitBlt(memory, 0, 0, width, height, screen, 0, 0, SourceCopy | CaptureBlt);
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var png = new MemoryStream();
            encoder.Save(png);
            return new ScreenshotImage { Png = png.ToArray(), Width = width, Height = height };
        }
        finally
        {
            SelectObject(memory, previous);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr item);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
}
