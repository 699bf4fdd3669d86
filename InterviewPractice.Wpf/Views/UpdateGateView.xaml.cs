/*
 * Lets a left-button press on empty areas of this control drag the hosting window, while presses
 * on buttons, scrollbars, thumbs or text boxes keep their normal behavior.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace InterviewPractice.Wpf.Views;

public partial class UpdateGateView : UserControl
{
    public UpdateGateView()
    {
        InitializeComponent();
    }

    private void Surface_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var current = e.OriginalSource as DependencyObject;
        // Walks up from the clicked element until this control is reached or the tree ends.
        while (current is not null && current != this)
        {
            if (current is ButtonBase or ScrollBar or Thumb or TextBoxBase)
            {
                return;
            }

            // Elements that are not visuals have no visual parent, so the logical tree is used for
            // them.
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        }

        var window = Window.GetWindow(this);
        if (window is null)
        {
            return;
        }

        // DragMove blocks until the button is released.
        e.Handled = true;
        window.DragMove();
    }
}
