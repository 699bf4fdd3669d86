/*
 * Code-behind whose constructor only loads this control's XAML markup.
 */
using System.Windows.Controls;

namespace InterviewPractice.Wpf.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
