/*
 * Shows one-time recovery codes, one per line, in a window that will not close until the user
 * confirms. The codes can also be saved to a text file with a short header. A successful save
 * ticks the saved box, and Saved_Changed enables Continue only while that box is checked.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace Zenmevan.Control.Desktop;

public partial class RecoveryWindow : Window
{
    private bool _confirmed;

    public RecoveryWindow(string[] codes)
    {
        InitializeComponent();
        CodesBox.Text = string.Join(Environment.NewLine, codes);
        // Cancels every close attempt, including the title-bar close button, until Continue_Click
        // has set _confirmed.
        Closing += (_, e) => { if (!_confirmed) e.Cancel = true; };
    }

    private void Saved_Changed(object sender, RoutedEventArgs e) =>
        ContinueButton?.IsEnabled = SavedCheck.IsChecked == true;

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Must be set before DialogResult, because assigning DialogResult closes the window and
        // the Closing handler would otherwise cancel that close.
        _confirmed = true;
        CodesBox.Clear();
        DialogResult = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save recovery codes securely",
            FileName = "Zenmevan-recovery-codes.txt",
            Filter = "Text file (*.txt)|*.txt"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName,
                "ZENMEVAN CONTROL — RECOVERY CODES\nEach code can be used once. Keep this file private.\n\n" +
                CodesBox.Text);
            SavedCheck.IsChecked = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not save recovery codes", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
