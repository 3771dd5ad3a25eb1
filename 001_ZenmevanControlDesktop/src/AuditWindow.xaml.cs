using System.Windows;
using Zenmevan.Control.Desktop.Services;

namespace Zenmevan.Control.Desktop;

public partial class AuditWindow : Window
{
    private readonly GatewayClient _gateway;
    public AuditWindow(GatewayClient gateway)
    {
        InitializeComponent();
        _gateway = gateway;
    }
    private async void Window_Loaded(object sender, RoutedEventArgs e) => await LoadAuditAsync();
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAuditAsync();
    private async Task LoadAuditAsync()
    {
        try
        {
            var entries = await _gateway.AuditAsync();
            AuditList.ItemsSource = entries;
            // Entries are displayed as the gateway returned them; the status only reports the
            // count.
            StatusText.Text = $"{entries.Length} recent events · times shown with server offset";
        }
        catch (Exception error) { StatusText.Text = LoginWindow.FriendlyError(error); }
    }
}
