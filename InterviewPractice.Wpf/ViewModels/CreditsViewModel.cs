/*
 * Backs the credits overlay, which shows a fixed message and offers to open the dashboard or just
 * close the overlay.
 */
using CommunityToolkit.Mvvm.Input;
using InterviewPractice.Wpf.Services;
using Microsoft.Extensions.Logging;

namespace InterviewPractice.Wpf.ViewModels;

public sealed partial class CreditsViewModel : ViewModelBase
{
    private readonly IShellNavigator _navigator;

    public string Message { get; } =
        "Buy a plan or credits on the IntervCopilot website. Without a plan, you still get a 10-minute free trial when you connect.";

    public CreditsViewModel(IShellNavigator navigator, ILogger<CreditsViewModel> logger)
        : base(logger)
    {
        _navigator = navigator;
    }

    [RelayCommand]
    private void OpenPricing()
    {
        // The dashboard opens first, then the overlay closes, so the pricing command leaves the
        // overlay dismissed.
        _navigator.OpenDashboard();
        _navigator.CloseOverlay();
    }

    [RelayCommand]
    private void Back()
    {
        _navigator.CloseOverlay();
    }
}
