/*
 * Modal text prompt that shows a title, a label and a default value, and on OK exposes the trimmed
 * input as ResultText.
 */
using System.Windows;
using System.Windows.Input;

namespace GalvoFen.TimeLiner;

public partial class RenameDialog : Window
{
    public string ResultText { get; private set; } = "";

    public RenameDialog(string title, string label, string defaultValue = "")
    {
        InitializeComponent();
        Title = title;
        LabelText.Text = label;
        InputBox.Text = defaultValue;
        // Focus and select-all wait until Loaded, when the box can take focus, so typing replaces
        // the default.
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        ResultText = InputBox.Text.Trim();
        // Blank input sets DialogResult to false, so OK then acts like Cancel.
        DialogResult = !string.IsNullOrWhiteSpace(ResultText);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OK_Click(sender, e);
        if (e.Key == Key.Escape) DialogResult = false;
    }
}
