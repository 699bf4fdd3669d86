/*
 * Puts the core file-picker and confirmation interfaces on top of standard WPF dialogs owned by
 * the main window. Each call blocks until the dialog closes, and a cancelled or closed dialog
 * gives null or false.
 */
using System.Windows;
using InterviewPractice.Core.Interfaces;
using Microsoft.Win32;

namespace InterviewPractice.Wpf.Services;

public sealed class WpfFilePicker : IFilePicker
{
    public string? PickOpenFile(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }
}

public sealed class WpfUserDialog : IUserDialog
{
    public bool Confirm(string message, string title)
        => MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
