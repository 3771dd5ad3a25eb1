/*
 * Shows the signed-in account and gateway, reports and drives the companion's sign-in state, and
 * changes the account password through the gateway. A null gateway means a disconnected preview,
 * where the password button stays disabled, and App.Preview also disables the companion controls.
 * RefreshStatusAsync runs again after each companion action to reset the status line and the
 * sign-out button.
 */
using System.Windows;
using System.Windows.Controls;
using Zenmevan.Control.Contracts;
using Zenmevan.Control.Desktop.Services;

namespace Zenmevan.Control.Desktop;

public partial class SettingsWindow : Window
{
    private readonly GatewayClient? _gateway;
    private readonly IChatGptCompanion _companion;
    /// <summary>
    /// Set for the whole of a sign-in, which blocks repeated clicks and keeps sign-out disabled
    /// meanwhile.
    /// </summary>
    private bool _signingIn;

    public SettingsWindow(GatewayClient? gateway, CurrentUser user, IChatGptCompanion companion)
    {
        InitializeComponent();
        _gateway = gateway;
        _companion = companion;
        AccountText.Text = $"{user.DisplayName} · {user.Username} · {user.Role}";
        GatewayText.Text = gateway?.BaseAddress.ToString() ?? "Disconnected preview";
        PasswordButton.IsEnabled = gateway is not null;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e) => await RefreshStatusAsync();

    private async Task RefreshStatusAsync()
    {
        if (App.Preview)
        {
            ChatGptStatusText.Text = "Disconnected preview · no ChatGPT account loaded";
            SignInButton.IsEnabled = false;
            ChatGptSignOutButton.IsEnabled = false;
            return;
        }
        try
        {
            var status = await _companion.StatusAsync();
            // When signed in with a blank plan, the text is 'Signed in · ' plus the email or a
            // fallback label. Otherwise it tells an installed but signed-out companion apart from
            // a missing one.
            ChatGptStatusText.Text = status.SignedIn
                ? "Signed in · " + (status.Email ?? "ChatGPT account") + (string.IsNullOrWhiteSpace(status.Plan) ? "" : " · " + status.Plan)
                : status.Installed ? "Companion ready · sign in to ChatGPT" : "Install the ChatGPT companion to continue";
            ChatGptSignOutButton.IsEnabled = status.SignedIn && !_signingIn;
        }
        catch (Exception ex) { ChatGptStatusText.Text = ex.Message; }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (_signingIn) return;
        _signingIn = true;
        SignInButton.IsEnabled = false;
        StatusText.Text = "Complete ChatGPT sign-in in the browser window. This may take a moment.";
        try { await _companion.SignInAsync(); StatusText.Text = "ChatGPT sign-in completed."; }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { _signingIn = false; SignInButton.IsEnabled = true; await RefreshStatusAsync(); }
    }

    private async void ChatGptSignOut_Click(object sender, RoutedEventArgs e)
    {
        ChatGptSignOutButton.IsEnabled = false;
        try { await _companion.SignOutAsync(); StatusText.Text = "Signed out of ChatGPT on this device."; }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        await RefreshStatusAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshStatusAsync();

    private async void Password_Click(object sender, RoutedEventArgs e)
    {
        if (_gateway is null) return;
        // The length and match checks run locally before any request. The fields are cleared only
        // after the gateway accepts the change, which also ends the stored session on this device.
        if (NewPasswordBox.Password.Length < 14)
        {
            StatusText.Text = "Choose a new password with at least 14 characters.";
            return;
        }
        if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
        {
            StatusText.Text = "The new passwords do not match.";
            return;
        }
        PasswordButton.IsEnabled = false;
        StatusText.Text = "";
        try
        {
            await _gateway.ChangePasswordAsync(new ChangePasswordRequest(CurrentPasswordBox.Password, NewPasswordBox.Password));
            CurrentPasswordBox.Clear();
            NewPasswordBox.Clear();
            ConfirmPasswordBox.Clear();
            StatusText.Text = "Password updated. Use your new password the next time you sign in.";
        }
        catch (Exception ex)
        {
            StatusText.Text = LoginWindow.FriendlyError(ex);
        }
        finally
        {
            PasswordButton.IsEnabled = true;
        }
    }
}
