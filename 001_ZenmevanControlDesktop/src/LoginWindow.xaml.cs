/*
 * Runs a two-step sign-in. Credentials return a LoginChallenge, and a six-digit or recovery code
 * completes it, with authenticator enrollment through a QR code when the challenge requires it. On
 * success, the authenticated GatewayClient is handed to MainWindow. On load, the window may first
 * try a remembered session. _busy blocks re-entry from the buttons and Enter keys. _closed is
 * checked after each await so a closed window is never updated, and _lifetime cancels pending
 * requests when the window closes.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Zenmevan.Control.Contracts;
using Zenmevan.Control.Desktop.Services;
using QRCoder;

namespace Zenmevan.Control.Desktop;

public partial class LoginWindow : Window
{
    private GatewayClient? _gateway;
    private LoginChallenge? _challenge;
    /// <summary>
    /// True only when the caller allows a restore and the saved settings have "remember device"
    /// turned on.
    /// </summary>
    private readonly bool _restoreSession;
    private readonly CancellationTokenSource _lifetime = new();
    private bool _busy, _closed;

    public LoginWindow(bool restoreSession = true, string? initialMessage = null)
    {
        InitializeComponent();
        var settings = DesktopSettings.Load();
        GatewayBox.Text = settings.GatewayUrl;
        UsernameBox.Text = settings.Username;
        RememberDeviceCheck.IsChecked = settings.RememberDevice;
        ErrorText.Text = initialMessage ?? "";
        _restoreSession = restoreSession && settings.RememberDevice;
        Loaded += Window_Loaded;
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        // Cancelled before disposal so pending awaits see cancellation, not a disposed token
        // source.
        _lifetime.Cancel();
        _gateway?.Dispose();
        _lifetime.Dispose();
        base.OnClosed(e);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_restoreSession) { FocusCredentials(); return; }
        SetBusy(true);
        SessionStatusText.Text = "Checking your saved sign-in…";
        try
        {
            _gateway = new GatewayClient(GatewayBox.Text);
            // With no remembered session this returns early, and the finally block switches the
            // window to the credentials form.
            if (!_gateway.TryRestoreRememberedSession(out string? savedUsername)) return;
            if (!string.IsNullOrEmpty(savedUsername)) UsernameBox.Text = savedUsername;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // Limits the check to 12 seconds; the linked token also cancels it if the window
            // closes first.
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            var user = await _gateway.CurrentUserAsync(timeout.Token);
            // OpenWorkspace closes this window, so the finally block sees _closed and leaves the
            // handed-over gateway alone.
            if (!_closed) OpenWorkspace(user);
            return;
        }
        catch (Exception error) { if (!_closed) ErrorText.Text = FriendlyError(error); }
        finally
        {
            // Reached with the window still open on every path except a successful hand-off; the
            // gateway is discarded and the user returns to the credentials form.
            if (!_closed)
            {
                _gateway?.Dispose();
                _gateway = null;
                SessionStatusText.Text = "";
                // clearError false keeps any message the catch block just showed.
                SetBusy(false, false);
                FocusCredentials();
            }
        }
    }

    private void FocusCredentials()
    {
        if (string.IsNullOrWhiteSpace(UsernameBox.Text)) UsernameBox.Focus();
        else PasswordBox.Focus();
    }

    private void OpenWorkspace(CurrentUser user)
    {
        if (_closed) return;
        var workspace = new MainWindow(_gateway!, user);
        // Clearing the field stops OnClosed from disposing the gateway that MainWindow now uses.
        _gateway = null; // MainWindow owns the authenticated gateway now.
        Application.Current.MainWindow = workspace;
        workspace.Show();
        Close();
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (string.IsNullOrWhiteSpace(UsernameBox.Text) || string.IsNullOrEmpty(PasswordBox.Password))
        { ErrorText.Text = "Enter your username and password."; return; }
        SetBusy(true);
        try
        {
            // A gateway from an earlier attempt is disposed, and a new one is built from the
            // address currently typed.
            _gateway?.Dispose();
            _gateway = new GatewayClient(GatewayBox.Text);
            // Destroy any remembered refresh session immediately after the user
            // submits credentials.
            _gateway.ForgetRememberedSession();
            _challenge = await _gateway.LoginAsync(new LoginRequest(UsernameBox.Text.Trim(), PasswordBox.Password), _lifetime.Token);
            if (_closed) return;
            PasswordBox.Clear();
            // Settings are saved only after the password step succeeds; the address comes from
            // BaseAddress with its trailing slash removed.
            new DesktopSettings(_gateway.BaseAddress.ToString().TrimEnd('/'), UsernameBox.Text.Trim(), RememberDeviceCheck.IsChecked == true).Save();
            CredentialsPanel.Visibility = Visibility.Collapsed;
            AuthenticatorPanel.Visibility = Visibility.Visible;
            EnrollmentPanel.Visibility = _challenge.RequiresEnrollment ? Visibility.Visible : Visibility.Collapsed;
            AuthenticatorTitle.Text = _challenge.RequiresEnrollment ? "Set up your authenticator" : "Verify your sign-in";
            AuthenticatorHelp.Text = _challenge.RequiresEnrollment
                ? "In Google Authenticator, tap + and scan this QR code. Then enter its six-digit code below."
                : "Enter the current six-digit code from Google Authenticator, or use a recovery code.";
            if (_challenge.RequiresEnrollment)
            {
                ManualKeyBox.Text = _challenge.ManualKey ?? "";
                if (!string.IsNullOrEmpty(_challenge.EnrollmentUri))
                {
                    // The QR code uses error-correction level M and is rendered as a PNG at 8
                    // pixels per module.
                    using var qrData = QRCodeGenerator.GenerateQrCode(_challenge.EnrollmentUri, QRCodeGenerator.ECCLevel.M);
                    using var qrCode = new PngByteQRCode(qrData);
                    using var stream = new MemoryStream(qrCode.GetGraphic(8));
                    var image = new BitmapImage();
                    // OnLoad decodes the pixels during EndInit so the stream can be disposed when
                    // the using ends; Freeze makes the image immutable.
                    image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit();
                    image.Freeze(); QrImage.Source = image;
                }
            }
            OtpBox.Focus();
        }
        catch (Exception error) { if (!_closed) ErrorText.Text = FriendlyError(error); }
        finally { if (!_closed) SetBusy(false, false); }
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until Login_Click has produced both a gateway and a challenge.
        if (_busy || _gateway == null || _challenge == null) return;
        if (string.IsNullOrWhiteSpace(OtpBox.Text)) { ErrorText.Text = "Enter a code from Google Authenticator."; return; }
        SetBusy(true);
        try
        {
            bool remember = RememberDeviceCheck.IsChecked == true;
            var result = await _gateway.VerifyAsync(new VerifyRequest(_challenge.ChallengeId, OtpBox.Text.Trim(), remember), _lifetime.Token);
            if (_closed) return;
            // The code, enrollment key, QR image and challenge are cleared once verified, so the
            // challenge is not sent again.
            OtpBox.Clear(); ManualKeyBox.Clear(); QrImage.Source = null; _challenge = null;
            // A false result from RememberSession only triggers a notice; sign-in still proceeds.
            if (remember && !_gateway.RememberSession(result.User.Username))
                MessageBox.Show(this, "You're signed in, but this sign-in couldn't be remembered. You will need to sign in again next time.", "Zenmevan Control", MessageBoxButton.OK, MessageBoxImage.Information);
            if (result.RecoveryCodes is { Length: > 0 })
                new RecoveryWindow(result.RecoveryCodes) { Owner = this }.ShowDialog();
            if (_closed) return;
            OpenWorkspace(result.User);
        }
        catch (Exception error) { if (!_closed) ErrorText.Text = FriendlyError(error); }
        finally { if (!_closed) SetBusy(false, false); }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _challenge = null;
        OtpBox.Clear(); ManualKeyBox.Clear(); QrImage.Source = null;
        AuthenticatorPanel.Visibility = Visibility.Collapsed;
        CredentialsPanel.Visibility = Visibility.Visible;
        ErrorText.Text = "";
        // Going back discards the gateway and its challenge state; the next login attempt builds a
        // fresh one.
        _gateway?.Dispose(); _gateway = null;
        PasswordBox.Focus();
    }

    /// <summary>
    /// One flag gates both steps' buttons and panels, so only one request is in flight at a time.
    /// </summary>
    private void SetBusy(bool busy, bool clearError = true)
    {
        _busy = busy;
        LoginButton.IsEnabled = !busy;
        VerifyButton.IsEnabled = !busy;
        CredentialsPanel.IsEnabled = !busy;
        AuthenticatorPanel.IsEnabled = !busy;
        if (clearError) ErrorText.Text = "";
    }

    /// <summary>
    /// Enter reuses the click handlers, including their _busy guard.
    /// </summary>
    private void Credentials_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) Login_Click(sender, e); }
    private void Otp_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) Verify_Click(sender, e); }

    /// <summary>
    /// Any TaskCanceledException reads as a timeout, even one caused by closing the window; callers
    /// show nothing once _closed is set. Other exceptions show their own message.
    /// </summary>
    internal static string FriendlyError(Exception error) => error switch
    {
        HttpRequestException => "The gateway could not be reached. Check its address, network connection, and trusted HTTPS certificate.",
        TaskCanceledException => "The request timed out. Try again.",
        _ => error.Message
    };
}
