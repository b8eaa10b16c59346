using System.Windows;

namespace GalvoFen.Panels;

/// <summary>One-line text prompt (rename, new name); InputText holds the answer after OK.</summary>
public partial class SimpleTextInputDialog : Window
{
    public string InputText { get; private set; }

    public SimpleTextInputDialog(string title, string label, string? defaultText)
    {
        InitializeComponent();
        Title = title;
        TxtLabel.Text = label;
        InputText = defaultText ?? "";
        TxtInput.Text = InputText;
        // Selecting on Loaded lets the first keystroke replace the default text.
        Loaded += (_, _) => TxtInput.SelectAll();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Only OK copies the box into InputText.
        InputText = TxtInput.Text;
        DialogResult = true;
    }
}
