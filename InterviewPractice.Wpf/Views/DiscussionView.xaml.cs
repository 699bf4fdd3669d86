/*
 * Code-behind that makes a plain Enter press in the discussion input run the view model's submit
 * command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using InterviewPractice.Wpf.ViewModels;

namespace InterviewPractice.Wpf.Views;

public partial class DiscussionView : UserControl
{
    public DiscussionView()
    {
        InitializeComponent();
    }

    private void DiscussionInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter with Shift or another modifier falls through to the input unchanged.
        if (e.Key != Key.Enter || e.KeyboardDevice.Modifiers != ModifierKeys.None)
        {
            return;
        }

        if (DataContext is not DiscussionViewModel vm || !vm.SubmitDiscussCommand.CanExecute(null))
        {
            return;
        }

        vm.SubmitDiscussCommand.Execute(null);
        // Marking the event handled keeps the submitted Enter from also reaching the text box.
        e.Handled = true;
    }
}
