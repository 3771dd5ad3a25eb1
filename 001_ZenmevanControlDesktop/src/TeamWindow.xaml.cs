/*
 * Lists team members as cards built in code, lets the user switch each member's access, and
 * creates new members through the gateway. After each successful change the whole list is fetched
 * again and rebuilt from the server's reply instead of being patched locally.
 */
using Zenmevan.Control.Contracts;
using Zenmevan.Control.Desktop.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Border = System.Windows.Controls.Border;

namespace Zenmevan.Control.Desktop;

public partial class TeamWindow : Window
{
    private readonly GatewayClient _gateway;
    private readonly CurrentUser _currentUser;

    public TeamWindow(GatewayClient gateway, CurrentUser currentUser)
    {
        InitializeComponent();
        _gateway = gateway;
        _currentUser = currentUser;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e) => await LoadMembersAsync();

    private async Task LoadMembersAsync()
    {
        try
        {
            var members = await _gateway.TeamAsync();
            // The panel is cleared only after the fetch succeeds, so a failed reload leaves the
            // previous cards in place.
            MembersPanel.Children.Clear();
            foreach (var member in members)
            {
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = member.DisplayName, FontSize = 16, FontWeight = FontWeights.SemiBold });
                stack.Children.Add(new TextBlock { Text = member.Username + " · " + member.Role, Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"), Margin = new Thickness(0, 5, 0, 0), FontSize = 11 });
                stack.Children.Add(new TextBlock
                {
                    Text = (member.Enabled ? "Enabled" : "Disabled") + " · " + (member.AuthenticatorEnrolled ? "Authenticator enrolled" : "Authenticator setup pending"),
                    Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
                    Margin = new Thickness(0, 8, 0, 12),
                    FontSize = 11
                });
                var button = new Button
                {
                    Content = member.Enabled ? "Disable access" : "Enable access",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new Thickness(10, 6, 10, 6),
                    FontSize = 11,
                    IsEnabled = member.Id != _currentUser.Id
                };
                // Each handler captures its own member and sends the opposite of the Enabled value
                // that member had when the list was loaded.
                button.Click += async (_, _) =>
                {
                    button.IsEnabled = false;
                    // On success the reload replaces this button, so only the failure path
                    // re-enables it.
                    try { await _gateway.SetMemberEnabledAsync(member.Id, !member.Enabled); StatusText.Text = "Access updated for " + member.DisplayName + "."; await LoadMembersAsync(); }
                    catch (Exception ex) { StatusText.Text = LoginWindow.FriendlyError(ex); button.IsEnabled = true; }
                };
                stack.Children.Add(button);
                MembersPanel.Children.Add(new Border
                {
                    Child = stack,
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x11, 0x1D, 0x2B)),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(17),
                    Margin = new Thickness(0, 0, 0, 12)
                });
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = LoginWindow.FriendlyError(ex);
        }
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only names and passwords shorter than 14 characters are rejected before any
        // request; the names are trimmed when sent.
        if (string.IsNullOrWhiteSpace(UsernameBox.Text) || string.IsNullOrWhiteSpace(DisplayNameBox.Text) || PasswordBox.Password.Length < 14)
        {
            StatusText.Text = "Enter a name, username, and password of at least 14 characters.";
            return;
        }
        CreateButton.IsEnabled = false;
        StatusText.Text = "";
        try
        {
            // Only two roles are possible: a ticked box sends Owner, and anything else, including
            // an indeterminate state, sends Operator.
            var role = OwnerCheck.IsChecked == true ? "Owner" : "Operator";
            var member = await _gateway.CreateMemberAsync(new CreateMemberRequest(UsernameBox.Text.Trim(), DisplayNameBox.Text.Trim(), PasswordBox.Password, role));
            // Inputs are cleared only after the member is created, so a failed request keeps them
            // for correction.
            PasswordBox.Clear();
            UsernameBox.Clear();
            DisplayNameBox.Clear();
            OwnerCheck.IsChecked = false;
            StatusText.Text = member.DisplayName + " can now sign in and enroll an authenticator.";
            await LoadMembersAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = LoginWindow.FriendlyError(ex);
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }
}
