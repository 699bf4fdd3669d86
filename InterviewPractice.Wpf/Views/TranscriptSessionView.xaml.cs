/*
 * Code-behind whose constructor only loads this control's XAML markup.
 */
using System.Windows.Controls;

namespace InterviewPractice.Wpf.Views;

public partial class TranscriptSessionView : UserControl
{
    public TranscriptSessionView()
    {
        InitializeComponent();
    }
}
