/*
 * Modal prompt for one line of text. It shows the given title and initial text, then focuses and
 * selects that text once loaded. OK closes with DialogResult true only when the trimmed text is
 * non-empty; Cancel closes with false.
 */
using System.Windows;

namespace BrivoDor.Meeting;

public partial class MeetingTextInputWindow : Window
{
    public string Value => ValueBox.Text.Trim();

    public MeetingTextInputWindow(string title, string initial)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        ValueBox.Text = initial;
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // OK with blank or whitespace-only text leaves the dialog open.
        if (Value.Length == 0) return;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
