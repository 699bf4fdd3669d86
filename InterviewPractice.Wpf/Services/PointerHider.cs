using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using InterviewPractice.Core.Services;

namespace InterviewPractice.Wpf.Services;

/// <summary>
/// The hide-pointer chord. While it is held, in any program, Windows' pointers are swapped for a
/// blank one so shared video shows no pointer, and an arrow drawn in a small window that is left
/// out of capture keeps the pointer on the user's own screen. Letting the key go reloads them.
/// </summary>
public sealed class PointerHider : IDisposable
{
    private const int KeyboardLowLevel = 13;
    private const int KeyUp = 0x0101;
    private const int SystemKeyUp = 0x0105;
    private const int ExtendedStyle = -20;
    private const int ClickThroughToolWindow = 0x20 | 0x80 | 0x08000000;
    private const uint ReloadCursors = 0x0057;
    private const uint KeepSizeAndFocus = 0x0001 | 0x0010;
    private static readonly IntPtr TopMost = new(-1);

    // Arrow, I-beam, wait, cross, up arrow, the four sizing arrows, move, no, hand, busy.
    private static readonly uint[] SystemCursors = [32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650];
    private static readonly byte[] AndMask = Enumerable.Repeat((byte)0xFF, 128).ToArray();
    private static readonly byte[] XorMask = new byte[128];

    private readonly Func<string?> _shortcut;
    private readonly HookCallback _callback;
    private readonly IntPtr _hook;
    private readonly Window _pointer;
    private readonly IntPtr _pointerHandle;
    private CursorHideChord _chord;
    private bool _hidden;

    public PointerHider(Func<string?> shortcut)
    {
        _shortcut = shortcut;
        _chord = CursorHideChord.Parse(shortcut());
        _pointer = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            Width = 24,
            Height = 24,
            Content = new Path
            {
                Data = Geometry.Parse("M0,0 L0,17 L4.5,13 L7.5,20 L10,19 L7,12 L13,12 Z"),
                Fill = Brushes.White,
                Stroke = Brushes.Black,
                StrokeThickness = 1
            }
        };
        _pointerHandle = new WindowInteropHelper(_pointer).EnsureHandle();
        SetWindowLong(_pointerHandle, ExtendedStyle, GetWindowLong(_pointerHandle, ExtendedStyle) | ClickThroughToolWindow);
        // Kept in a field: Windows calls this delegate for as long as the hook is installed.
        _callback = OnKey;
        _hook = SetWindowsHookEx(KeyboardLowLevel, _callback, GetModuleHandle(null), 0);
    }

    /// <summary>Reads the chord again, after Settings may have changed it.</summary>
    public void Reload() => _chord = CursorHideChord.Parse(_shortcut());

    public void Dispose()
    {
        if (_hidden) Restore();
        UnhookWindowsHookEx(_hook);
        _pointer.Close();
    }

    private IntPtr OnKey(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0 && Marshal.ReadInt32(data) == _chord.VirtualKey)
        {
            var up = message == KeyUp || message == SystemKeyUp;
            // Held keys repeat their key-down; only the first one hides.
            if (up && _hidden) Restore();
            else if (!up && !_hidden && ModifiersHeld()) Hide();
        }

        return CallNextHookEx(_hook, code, message, data);
    }

    /// <summary>Fn is handled by the keyboard itself and never reaches Windows, so it is not checked.</summary>
    private bool ModifiersHeld()
        => _chord.Control == IsDown(0x11)
            && _chord.Shift == IsDown(0x10)
            && _chord.Alt == IsDown(0x12)
            && _chord.Windows == (IsDown(0x5B) || IsDown(0x5C));

    private static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    private void Hide()
    {
        _hidden = true;
        // SetSystemCursor takes ownership of the cursor it is given, so each one gets its own.
        foreach (var id in SystemCursors)
            SetSystemCursor(CreateCursor(GetModuleHandle(null), 0, 0, 32, 32, AndMask, XorMask), id);
        // Applied on every show, since Settings' capture switch applies to all the app's windows.
        WindowCaptureExclusion.Apply(_pointer, true);
        FollowPointer(null, EventArgs.Empty);
        _pointer.Show();
        CompositionTarget.Rendering += FollowPointer;
    }

    private void Restore()
    {
        _hidden = false;
        CompositionTarget.Rendering -= FollowPointer;
        _pointer.Hide();
        SystemParametersInfo(ReloadCursors, 0, IntPtr.Zero, 0);
    }

    private void FollowPointer(object? sender, EventArgs args)
    {
        if (GetCursorPos(out var point))
            SetWindowPos(_pointerHandle, TopMost, point.X, point.Y, 0, 0, KeepSizeAndFocus);
    }

    private delegate IntPtr HookCallback(int code, IntPtr message, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct ScreenPoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetWindowsHookEx(int hook, HookCallback callback, IntPtr module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    private static extern IntPtr CreateCursor(IntPtr instance, int hotX, int hotY, int width, int height, byte[] andMask, byte[] xorMask);

    [DllImport("user32.dll")]
    private static extern bool SetSystemCursor(IntPtr cursor, uint id);

    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfo(uint action, uint parameter, IntPtr value, uint update);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out ScreenPoint point);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);
}
