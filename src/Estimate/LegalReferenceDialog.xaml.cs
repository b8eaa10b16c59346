/*
 * Shows LegalReferenceCatalog.All as the window's data context and closes with a true dialog
 * result.
 */
using GalvoFen.Models;
using System.Windows;

namespace GalvoFen.Estimate;

public partial class LegalReferenceDialog : Window
{
    public LegalReferenceDialog()
    {
        InitializeComponent();
        DataContext = LegalReferenceCatalog.All;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
