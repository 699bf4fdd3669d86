using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace InterviewPractice.Wpf.Services;

/// <summary>
/// Asks Windows to leave the app's windows out of screen capture and sharing
/// (SetWindowDisplayAffinity). Capture tools that read the screen another way may still show them.
/// </summary>
public static class WindowCaptureExclusion
{
    private const uint DisplayAffinityNone = 0x0;
    private const uint DisplayAffinityExcludeFromCapture = 0x11;

    public static void Apply(bool exclude)
    {
        foreach (Window window in Application.Current.Windows) Apply(window, exclude);
    }

    public static void Apply(Window window, bool exclude)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero) SetWindowDisplayAffinity(handle, exclude ? DisplayAffinityExcludeFromCapture : DisplayAffinityNone);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
}
