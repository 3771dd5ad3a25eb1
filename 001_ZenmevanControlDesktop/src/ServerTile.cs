/*
 * Wraps a ServerSummary as a bindable tile: name, host and role come straight from the summary,
 * while the status colour and text follow IsConnected.
 */
using Zenmevan.Control.Contracts;
using System.ComponentModel;
using System.Windows.Media;

namespace Zenmevan.Control.Desktop;

internal sealed class ServerTile : INotifyPropertyChanged
{
    private bool _connected;

    public ServerTile(ServerSummary server) => Server = server;

    public ServerSummary Server { get; }
    public string Name => Server.Name;
    public string Host => Server.Host;
    public string Role => Server.Role;

    public bool IsConnected
    {
        get => _connected;
        set
        {
            // An unchanged value returns without raising anything; a real change notifies
            // StatusBrush and StatusText, the two properties derived from the flag.
            if (_connected == value) return;
            _connected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusBrush)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
        }
    }

    /// <summary>
    /// Each read builds a new brush, so a binding refreshed by the IsConnected notification gets a
    /// fresh object.
    /// </summary>
    public Brush StatusBrush => new SolidColorBrush(IsConnected
        ? Color.FromRgb(0x5A, 0xE0, 0xBA)
        : Color.FromRgb(0x6B, 0x7A, 0x8D));

    public string StatusText => IsConnected ? "SSH connected" : "No active SSH connection";

    public event PropertyChangedEventHandler? PropertyChanged;
}
