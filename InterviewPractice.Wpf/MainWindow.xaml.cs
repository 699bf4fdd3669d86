using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using InterviewPractice.Core.Interfaces;
using InterviewPractice.Core.Services;
using InterviewPractice.Wpf.Services;
using InterviewPractice.Wpf.ViewModels;

namespace InterviewPractice.Wpf;

/// <summary>
/// The assistant window: shows the shell's current screen, refuses to close during an interview,
/// and carries the keys listed in the Guide.
/// </summary>
public partial class MainWindow : Window
{
    private const int HotkeyMessage = 0x0312;
    private const double SnapMargin = 12;
    private readonly ShellViewModel _shell;
    private readonly IUiPreferencesStore _preferences;
    private PointerHider? _pointerHider;
    private (double Height, double MinHeight)? _expanded;

    public MainWindow(ShellViewModel shell, IUiPreferencesStore preferences)
    {
        InitializeComponent();
        _shell = shell;
        _preferences = preferences;
        DataContext = shell;
        var saved = preferences.Load();
        if (saved.WindowWidth is { } width) Width = width;
        if (saved.WindowHeight is { } height) Height = height;
        SourceInitialized += (_, _) => OnSourceInitialized();
        Loaded += (_, _) =>
        {
            shell.Initialize();
            // The place the window was left in wins; without one it goes to its snap position.
            if (saved.WindowLeft is { } left && saved.WindowTop is { } top) (Left, Top) = (left, top);
            else Snap(WindowSnap.Parse(saved.SnapPosition));
        };
        Closing += (_, args) =>
        {
            args.Cancel = !_shell.CanClose;
            if (!args.Cancel) SaveBounds();
        };
        Closed += (_, _) => _pointerHider?.Dispose();
        // Settings is edited in this window, so the chord is read again whenever the user leaves it.
        Deactivated += (_, _) => _pointerHider?.Reload();
        PreviewKeyDown += OnPreviewKeyDown;
        shell.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ShellViewModel.IsCollapsed)) Collapse(shell.IsCollapsed);
        };
    }

    /// <summary>The Closing guard above still refuses while an interview runs.</summary>
    private void Close_Click(object sender, RoutedEventArgs args) => Close();

    /// <summary>
    /// Hidden, the window shrinks to the header and the Show button, so it no longer covers the
    /// screen; shown again, it gets its height back.
    /// </summary>
    private void Collapse(bool collapsed)
    {
        if (collapsed == _expanded.HasValue) return;
        if (collapsed)
        {
            _expanded = (ActualHeight, MinHeight);
            MinHeight = 0;
            SizeToContent = SizeToContent.Height;
            return;
        }

        SizeToContent = SizeToContent.Manual;
        (Height, MinHeight) = _expanded!.Value;
        _expanded = null;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs args)
    {
        // Buttons handle their own presses, so only the header's empty surface gets here.
        DragMove();
    }

    private void OnSourceInitialized()
    {
        // Exclusion from capture is always on at start; Settings can change it afterwards.
        WindowCaptureExclusion.Apply(this, true);
        _pointerHider = new PointerHider(() => _preferences.Load().CursorHideShortcut);
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source.AddHook(OnWindowMessage);
        foreach (var hotkey in new[] { WindowVisibilityHotkey.Hide, WindowVisibilityHotkey.Show })
            RegisterHotKey(source.Handle, hotkey.Id, hotkey.Modifiers, hotkey.VirtualKey);
    }

    /// <summary>Ctrl+Q and Ctrl+W work while another program has the focus.</summary>
    private IntPtr OnWindowMessage(IntPtr window, int message, IntPtr id, IntPtr parameter, ref bool handled)
    {
        if (message != HotkeyMessage) return IntPtr.Zero;
        if (id.ToInt32() == WindowVisibilityHotkey.Hide.Id) Hide();
        else if (id.ToInt32() == WindowVisibilityHotkey.Show.Id)
        {
            Show();
            Activate();
        }

        handled = true;
        return IntPtr.Zero;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs args)
    {
        var key = args.Key == Key.System ? args.SystemKey : args.Key;
        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var active = _shell.ActiveSession;
        var handled = true;

        if (key == Key.Escape && _shell.IsMenuOpen)
        {
            _shell.IsMenuOpen = false;
        }
        else if (control && shift && key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            var direction = key switch { Key.Left => SnapDirection.Left, Key.Right => SnapDirection.Right, Key.Up => SnapDirection.Up, _ => SnapDirection.Down };
            var preferences = _preferences.Load();
            var anchor = WindowSnap.Move(WindowSnap.Parse(preferences.SnapPosition), direction);
            preferences.SnapPosition = anchor.ToString();
            _preferences.Save(preferences);
            Snap(anchor);
        }
        else if (active is null || !control)
        {
            handled = false;
        }
        else if (key == Key.Enter)
        {
            (shift ? active.CaptureCommand : active.GenerateCommand).Execute(null);
        }
        else if (shift && key == Key.Space)
        {
            active.OpenChat();
        }
        else if (key is Key.Left or Key.Right)
        {
            active.MoveAnswer(key == Key.Left ? -1 : 1);
        }
        else if (key is Key.Up or Key.Down && Find<ScrollViewer>(this, "AnswerScroll") is { } answer)
        {
            answer.ScrollToVerticalOffset(answer.VerticalOffset + (key == Key.Up ? -60 : 60));
        }
        else
        {
            handled = false;
        }

        args.Handled = handled;
    }

    private void SaveBounds()
    {
        var preferences = _preferences.Load();
        preferences.WindowLeft = Left;
        preferences.WindowTop = Top;
        preferences.WindowWidth = ActualWidth;
        preferences.WindowHeight = _expanded?.Height ?? ActualHeight;
        _preferences.Save(preferences);
    }

    private void Snap(SnapAnchor anchor)
    {
        var area = SystemParameters.WorkArea;
        var place = WindowSnap.Place(area.X, area.Y, area.Width, area.Height, ActualWidth, ActualHeight, anchor, SnapMargin);
        Left = place.X;
        Top = place.Y;
    }

    private static T? Find<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            if (child is T match && match.Name == name) return match;
            if (Find<T>(child, name) is { } found) return found;
        }

        return null;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, int modifiers, int virtualKey);
}
