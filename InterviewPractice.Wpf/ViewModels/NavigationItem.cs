/*
 * Describes one navigation entry, with a fixed key, title, icon and the view model it shows, plus
 * an observable selection flag for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class NavigationItem : ObservableObject
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public required string Icon { get; init; }
    public required ObservableObject ViewModel { get; init; }

    [ObservableProperty]
    private bool _isSelected;
}
