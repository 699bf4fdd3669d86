using System.Windows;

namespace InterviewPractice.Wpf.Services;

/// <summary>Runs work on the UI thread, directly when already there.</summary>
public static class Ui
{
    public static void Run(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
