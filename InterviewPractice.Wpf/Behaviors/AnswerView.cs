using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using InterviewPractice.Core.Services;

namespace InterviewPractice.Wpf.Behaviors;

/// <summary>
/// Shows an answer in a panel the way AnswerFormatter splits it: prose with bold and inline code,
/// and fenced code blocks in a fixed-width font.
/// </summary>
public static class AnswerView
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(AnswerView), new PropertyMetadata(null, OnTextChanged));

    public static void SetText(DependencyObject element, string? value) => element.SetValue(TextProperty, value);

    public static string? GetText(DependencyObject element) => (string?)element.GetValue(TextProperty);

    private static readonly FontFamily Code = new("Consolas");

    private static void OnTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not Panel panel) return;
        panel.Children.Clear();
        foreach (var block in AnswerFormatter.Parse(args.NewValue as string))
        {
            if (block.Kind == AnswerBlockKind.Code)
            {
                panel.Children.Add(new Border
                {
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 4, 0, 4),
                    Background = new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x80)),
                    Child = new TextBlock { Text = block.Text, FontFamily = Code, TextWrapping = TextWrapping.Wrap, ToolTip = block.Language }
                });
                continue;
            }

            var prose = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            foreach (var span in AnswerFormatter.Spans(block.Text))
            {
                prose.Inlines.Add(span.Kind switch
                {
                    AnswerSpanKind.Important => new Bold(new Run(span.Text)),
                    AnswerSpanKind.Code => new Run(span.Text) { FontFamily = Code },
                    _ => new Run(span.Text)
                });
            }

            panel.Children.Add(prose);
        }
    }
}
