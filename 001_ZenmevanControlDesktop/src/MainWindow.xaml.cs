/*
 * Lists servers from the gateway and opens an SSH session for the selected one through a gateway
 * WebSocket. The session is shown in an xterm.js page hosted in WebView2. The page posts JSON
 * messages (input, resize, copy, paste) that Terminal_WebMessageReceived turns into client frames.
 * SendFrameAsync writes those frames to the socket under a lock. ReceiveTerminalAsync reads server
 * frames and pushes output back into the page through TerminalScriptAsync. A companion drafts
 * commands from a prompt, and nothing runs until the user ticks the review box and presses Run.
 * Boolean flags guard the overlapping async void handlers, and DisconnectAsync is the shared
 * teardown used by server switching, failed connects, socket end, logout, lost authentication and
 * closing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Zenmevan.Control.Contracts;
using Zenmevan.Control.Desktop.Services;

namespace Zenmevan.Control.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// May hold null, because the constructor accepts a null gateway; handlers that can run without
    /// a sign-in check it before use.
    /// </summary>
    private readonly GatewayClient _gateway;
    private readonly CurrentUser _user;
    private readonly IChatGptCompanion _companion;
    /// <summary>
    /// Cancelled once, in Window_Closing. Gateway calls, the send-lock wait and each session's
    /// linked token all derive from it, so closing the window cancels every outstanding operation.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Allows one send at a time. A ClientWebSocket permits only one outstanding send, and input,
    /// resize and run frames can come from overlapping async handlers.
    /// </summary>
    private readonly SemaphoreSlim _socketSendLock = new(1);
    /// <summary>
    /// Completed by the page's "ready" message, or faulted by a "failure" message or by
    /// InitializeTerminalAsync. RunContinuationsAsynchronously keeps awaiting code from running
    /// inline inside the web message handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> _terminalInitialized = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read for every
    /// terminal frame.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The current session's socket. ReceiveTerminalAsync compares its own socket against this
    /// field to tell whether it still owns the session.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// Per-session token source linked to _lifetime. DisconnectAsync cancels it to stop that
    /// session's receive loop without ending the window's lifetime.
    /// </summary>
    private CancellationTokenSource? _terminalCancellation;
    /// <summary>
    /// Non-null while the gateway holds a connection record for this window; DisconnectAsync uses
    /// its Id to release it.
    /// </summary>
    private ConnectionInfo? _connection;
    /// <summary>
    /// The last companion draft. It is cleared on any edit, so its Id is only sent with the exact
    /// command it produced.
    /// </summary>
    private CommandDraft? _draft;
    /// <summary>
    /// Set only by the page's "ready" message. Until then TerminalScriptAsync does nothing and
    /// Connect refuses to start.
    /// </summary>
    private bool _terminalReady;
    /// <summary>
    /// These flags guard re-entrancy across awaits: a connect in progress, a server switch in
    /// progress, a window shutting down, a session already ended by logout, and a draft request in
    /// flight.
    /// </summary>
    private bool _connecting;
    private bool _changingServer;
    private bool _closing;
    private bool _loggedOut;
    private bool _loadingDraft;

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    private ServerSummary? SelectedServer => (ServerList.SelectedItem as ServerTile)?.Server;

    /// <summary>
    /// Shrinks the window to the work area minus 16 pixels, but only when the work area is at least
    /// the minimum size. For example, a 1366-wide work area and a Width of 1440 gives 1350. The
    /// companion is created per user id.
    /// </summary>
    public MainWindow(GatewayClient? gateway, CurrentUser user)
    {
        _gateway = gateway!;
        _user = user;
        _companion = CompanionFactory.Create(user.Id);
        InitializeComponent();
        AccountText.Text = $"{user.DisplayName} · {user.Role}";
        // The Team button is shown only for the exact role string "Owner"; Team_Click itself does
        // not check the role.
        TeamButton.Visibility = user.Role == "Owner" ? Visibility.Visible : Visibility.Collapsed;
        if (_gateway is not null)
        {
            _gateway.AuthenticationRequired += Gateway_AuthenticationRequired;
        }
        PreviewBadge.Visibility = App.Preview ? Visibility.Visible : Visibility.Collapsed;
        if (SystemParameters.WorkArea.Width >= MinWidth)
        {
            Width = Math.Min(Width, SystemParameters.WorkArea.Width - 16);
        }

        if (SystemParameters.WorkArea.Height >= MinHeight)
        {
            Height = Math.Min(Height, SystemParameters.WorkArea.Height - 16);
        }
    }

    /// <summary>
    /// Preview mode fills sample servers and never touches the gateway or the terminal. Otherwise
    /// the steps run in order, and the flags are rechecked after each await because logout or
    /// closing may have happened in the meantime.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (App.Preview)
        {
            ServerList.ItemsSource = PreviewServers().Select(server => new ServerTile(server)).ToArray();
            ServerList.SelectedIndex = 0;
            AiStatusText.Text = "ChatGPT · sign in from Settings";
            GlobalStatusText.Text = "Disconnected preview · no gateway session or SSH connection";
            return;
        }
        await LoadServersAsync();
        if (_loggedOut || _closing)
        {
            return;
        }
        await InitializeTerminalAsync();
        if (_loggedOut || _closing)
        {
            return;
        }
        await RefreshAiStatusAsync();
    }

    private async Task LoadServersAsync()
    {
        try
        {
            var servers = await _gateway.ServersAsync(_lifetime.Token);
            ServerList.ItemsSource = servers.Select(server => new ServerTile(server)).ToArray();
            // Selecting index 0 raises SelectionChanged, which fills the header for the first
            // server. With no servers, -1 leaves the header empty.
            ServerList.SelectedIndex = servers.Length == 0 ? -1 : 0;
            ServerCountText.Text = servers.Length.ToString();
            GlobalStatusText.Text = $"Signed in as {_user.Username} · authenticator verified · {servers.Length} servers available";
        }
        catch (Exception exception)
        {
            GlobalStatusText.Text = LoginWindow.FriendlyError(exception);
        }
    }

    private async Task InitializeTerminalAsync()
    {
        try
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Terminal");
            // The presence of this one vendor script is taken as the sign that the terminal assets
            // are installed.
            if (!File.Exists(Path.Combine(folder, "vendor", "xterm.js")))
            {
                throw new InvalidOperationException("Terminal assets are missing. Reinstall Zenmevan Control.");
            }
            // A per-user WebView2 data folder under local application data keeps the browser
            // profile separate from other apps.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmevan", "Control", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
            await TerminalView.EnsureCoreWebView2Async(environment);
            var view = TerminalView.CoreWebView2;
            // These settings make the page behave as an embedded control: no dev tools, default
            // context menu, status bar, zoom or browser shortcut keys.
            view.Settings.AreDevToolsEnabled = false;
            view.Settings.AreDefaultContextMenusEnabled = false;
            view.Settings.IsStatusBarEnabled = false;
            view.Settings.IsZoomControlEnabled = false;
            view.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Serves the local Terminal folder under a virtual HTTPS host, so the page loads over
            // https without a web server. DenyCors limits cross-origin access to these files.
            view.SetVirtualHostNameToFolderMapping("terminal.zenmevan.invalid", folder, CoreWebView2HostResourceAccessKind.DenyCors);
            // Only the exact terminal page may load; any other navigation, including links
            // followed from the page, is cancelled.
            view.NavigationStarting += (_, args) =>
            {
                if (!IsTerminalSource(args.Uri))
                {
                    args.Cancel = true;
                }
            };
            // Pop-up windows are swallowed, and every permission request (camera, clipboard, and
            // so on) is denied.
            view.NewWindowRequested += (_, args) => args.Handled = true;
            view.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            view.WebMessageReceived += Terminal_WebMessageReceived;
            // Navigation completes asynchronously. Readiness is signalled later by the page's
            // "ready" message, not by this method returning.
            view.Navigate("https://terminal.zenmevan.invalid/index.html");
        }
        catch (Exception exception)
        {
            GlobalStatusText.Text = "Terminal unavailable: " + exception.Message;
            DisconnectedHelpText.Text = exception.Message;
            // Faulting the completion source lets TerminalSmokeAsync report the error at once
            // instead of waiting for its 15-second timeout.
            _terminalInitialized.TrySetException(exception);
        }
    }

    /// <summary>
    /// True only for an https URL with the terminal host, port 443, no user info, query or
    /// fragment, and path /index.html. For example, adding "?x=1" fails on the query check, and
    /// port 8443 fails on the port check.
    /// </summary>
    private static bool IsTerminalSource(string? source)
    {
        return Uri.TryCreate(source, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.Host == "terminal.zenmevan.invalid"
            && uri.Port == 443
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment)
            && uri.AbsolutePath == "/index.html";
    }

    /// <summary>
    /// Ignores messages whose source is not the terminal page, then dispatches on "type"; unknown
    /// types fall through and do nothing. A missing or wrongly typed property throws, and so does a
    /// failed send; both are caught and shown in the status bar.
    /// </summary>
    private async void Terminal_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!IsTerminalSource(e.Source))
        {
            return;
        }
        try
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            var root = message.RootElement;
            var type = root.GetProperty("type").GetString();
            if (type == "ready")
            {
                _terminalReady = true;
                // Try-methods make a repeated "ready" or "failure" message harmless once the
                // source has completed.
                _terminalInitialized.TrySetResult(true);
                return;
            }
            if (type == "failure")
            {
                var reason = root.GetProperty("message").GetString() ?? "Terminal initialization failed.";
                GlobalStatusText.Text = reason;
                _terminalInitialized.TrySetException(new InvalidOperationException(reason));
                return;
            }
            if (type == "copy")
            {
                // Copying never runs the command or writes to SSH.
                Clipboard.SetText(root.GetProperty("data").GetString() ?? "");
                return;
            }
            if (type == "paste")
            {
                // Clipboard text is handed to the page's paste method rather than written to the
                // socket here.
                if (Clipboard.ContainsText())
                {
                    await TerminalScriptAsync("paste", Clipboard.GetText());
                }
                return;
            }
            if (type == "input")
            {
                // When no socket is open, SendFrameAsync drops input frames without error.
                await SendFrameAsync(new TerminalClientMessage("input", Data: root.GetProperty("data").GetString()));
                return;
            }
            if (type == "resize")
            {
                // Forwards the page's new terminal size in columns and rows so the remote shell
                // can match it.
                await SendFrameAsync(new TerminalClientMessage(
                    "resize",
                    Columns: root.GetProperty("columns").GetInt32(),
                    Rows: root.GetProperty("rows").GetInt32()));
            }
        }
        catch (Exception exception)
        {
            GlobalStatusText.Text = "Terminal input: " + exception.Message;
        }
    }

    /// <summary>
    /// Switching servers always ends any live session and drops the current draft, so a command
    /// drafted or reviewed for one server is not carried over to another. The _changingServer flag
    /// stops re-entry while the disconnect is awaited, and it disables the list and the Connect
    /// button through UpdateConnectionUi.
    /// </summary>
    private async void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_changingServer)
        {
            return;
        }
        _changingServer = true;
        try
        {
            if (_connection is not null)
            {
                await DisconnectAsync(updateStatus: true);
            }
            var server = SelectedServer;
            if (server is null)
            {
                return;
            }
            ServerTitleText.Text = server.Name;
            ServerAddressText.Text = $"{server.Host} · {server.Username} · port {server.Port}";
            TerminalTabText.Text = "SSH / waiting for connection";
            _draft = null;
            CommandBox.Clear();
            ExplanationText.Text = "Your command and its explanation will appear here. You can edit the exact command before running it.";
            RiskText.Text = "NO DRAFT";
            // A neutral colour for the "no draft" state, matching the disconnected dot's tone
            // family.
            RiskText.Foreground = new SolidColorBrush(Color.FromRgb(117, 139, 168));
            AssistantMessageText.Text = "";
        }
        catch (Exception exception)
        {
            GlobalStatusText.Text = LoginWindow.FriendlyError(exception);
        }
        finally
        {
            _changingServer = false;
            UpdateConnectionUi();
        }
    }

    /// <summary>
    /// Acts as a toggle: with a live connection it disconnects. Otherwise it first asks the gateway
    /// for a connection record, then opens the terminal socket. If either step or the page setup
    /// fails, DisconnectAsync rolls back whatever exists, including releasing the gateway
    /// connection.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (App.Preview)
        {
            GlobalStatusText.Text = "Preview is disconnected. Sign in to your configured gateway to connect.";
            return;
        }
        if (_connecting || SelectedServer is null || _gateway is null)
        {
            return;
        }
        if (_connection is not null)
        {
            await DisconnectAsync();
            return;
        }
        if (!_terminalReady)
        {
            GlobalStatusText.Text = "The terminal is still loading or unavailable. Check the installed WebView2 runtime and terminal assets.";
            return;
        }

        // Setting the flag before any await, together with UpdateConnectionUi disabling the
        // button, stops a second click from starting a parallel connect.
        _connecting = true;
        UpdateConnectionUi();
        try
        {
            var server = SelectedServer;
            _connection = await _gateway.ConnectAsync(server.Id, _lifetime.Token);
            // A per-session source, so disconnecting stops only this session's receive loop.
            _terminalCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _socket = await _gateway.OpenTerminalAsync(_connection.Id, _terminalCancellation.Token);
            TerminalView.Visibility = Visibility.Visible;
            DisconnectedOverlay.Visibility = Visibility.Collapsed;
            await TerminalScriptAsync("clear");
            await TerminalScriptAsync("setActive", true);
            TerminalTabText.Text = $"{server.Username}@{server.Name}";
            GlobalStatusText.Text = $"Connected to {server.Name} · {server.Host} · session expires {_connection.ExpiresAt.ToLocalTime():HH:mm}";
            // Started without awaiting so this handler can finish; the loop reports its own errors
            // and triggers its own teardown.
            ReceiveTerminalAsync(_socket, _terminalCancellation.Token);
        }
        catch (Exception exception)
        {
            GlobalStatusText.Text = "Connection failed: " + LoginWindow.FriendlyError(exception);
            await DisconnectAsync(updateStatus: false);
        }
        finally
        {
            _connecting = false;
            UpdateConnectionUi();
        }
    }

    /// <summary>
    /// Reassembles fragmented WebSocket messages into one buffer, reading in 32 KiB chunks and
    /// capping each message at 2 MiB (2,097,152 bytes). A close message from the server ends the
    /// loop quietly. Frames of type output, error, closed and accepted are handled; other types are
    /// ignored.
    /// </summary>
    private async Task ReceiveTerminalAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[32768];
        try
        {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult receiveResult;
                do
                {
                    receiveResult = await socket.ReceiveAsync(buffer, ct);
                    if (receiveResult.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }
                    // The size is checked before writing, so a 3 MiB message fails as soon as the
                    // accumulated total would pass the cap.
                    if (message.Length + receiveResult.Count > 2 * 1024 * 1024)
                    {
                        throw new InvalidOperationException("The gateway sent an oversized terminal message.");
                    }
                    message.Write(buffer, 0, receiveResult.Count);
                } while (!receiveResult.EndOfMessage);

                // A JSON null yields a null frame, which is skipped. Malformed JSON throws and
                // ends the session through the catch block.
                var frame = JsonSerializer.Deserialize<TerminalServerMessage>(message.ToArray(), JsonOptions);
                if (frame is null)
                {
                    continue;
                }
                if (frame.Type == "output")
                {
                    // Unwrap makes the loop wait until the page has taken each chunk, which keeps
                    // output in order.
                    await Dispatcher.InvokeAsync(() => TerminalScriptAsync("write", frame.Data ?? "")).Task.Unwrap();
                }
                else if (frame.Type == "error")
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        GlobalStatusText.Text = frame.Message ?? "Terminal error.";
                        AssistantMessageText.Text = frame.Message ?? "The command failed.";
                    });
                }
                else if (frame.Type == "closed")
                {
                    await Dispatcher.InvokeAsync(() => GlobalStatusText.Text = frame.Message ?? "SSH session closed.");
                    // Breaking out lets the finally block tear the session down.
                    break;
                }
                else if (frame.Type == "accepted")
                {
                    await Dispatcher.InvokeAsync(() => AssistantMessageText.Text = "Command accepted. Output will appear in the terminal.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Once cancelled, errors are side effects of aborting the socket and are not shown.
            if (!ct.IsCancellationRequested)
            {
                await Dispatcher.InvokeAsync(() => GlobalStatusText.Text = "SSH terminal closed: " + exception.Message);
            }
        }
        finally
        {
            // Tears down only when the loop ended on its own and its socket is still the current
            // one. A stale loop from an earlier session therefore cannot close a newer session.
            if (!ct.IsCancellationRequested && _socket == socket)
            {
                await Dispatcher.InvokeAsync(() => DisconnectAsync(updateStatus: false)).Task.Unwrap();
            }
        }
    }

    /// <summary>
    /// Takes a snapshot of _socket so a concurrent disconnect cannot null it mid-send. When the
    /// socket is not open, a "run" frame throws so Run_Click can report it, and other frames are
    /// dropped.
    /// </summary>
    private async Task SendFrameAsync(TerminalClientMessage frame)
    {
        var socket = _socket;
        if (socket?.State != WebSocketState.Open)
        {
            if (frame.Type == "run")
            {
                throw new InvalidOperationException("The SSH connection is closed. Reconnect before running a command.");
            }
            return;
        }
        await _socketSendLock.WaitAsync(_lifetime.Token);
        try
        {
            // Each frame goes out as one complete UTF-8 text message.
            var encoded = JsonSerializer.SerializeToUtf8Bytes(frame, JsonOptions);
            await socket.SendAsync(encoded, WebSocketMessageType.Text, true, _lifetime.Token);
        }
        finally
        {
            _socketSendLock.Release();
        }
    }

    /// <summary>
    /// Clears local state before the first await: the connection field, the session token and the
    /// socket. Re-entrant calls then find nothing left to tear down, and the receive loop sees
    /// cancellation. The gateway release runs last, under its own 6-second timeout rather than
    /// _lifetime, so it is still attempted during closing. With nothing connected, only the view
    /// and the optional status are reset.
    /// </summary>
    private async Task DisconnectAsync(bool updateStatus = true)
    {
        var connection = _connection;
        _connection = null;
        _terminalCancellation?.Cancel();
        _terminalCancellation?.Dispose();
        _terminalCancellation = null;

        _socket?.Abort();
        _socket?.Dispose();
        _socket = null;

        await TerminalScriptAsync("setActive", false);
        TerminalView.Visibility = Visibility.Hidden;
        DisconnectedOverlay.Visibility = Visibility.Visible;
        // Clearing the review tick means a new session needs a fresh review before anything runs.
        ReviewCheck.IsChecked = false;
        UpdateConnectionUi();

        if (connection is not null && _gateway is not null)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            try
            {
                await _gateway.DisconnectAsync(connection.Id, timeout.Token);
            }
            catch (Exception exception)
            {
                if (updateStatus)
                {
                    GlobalStatusText.Text = "Local terminal closed. Gateway cleanup: " + LoginWindow.FriendlyError(exception);
                }
                // Returning here keeps the error message from being overwritten by the success
                // text below.
                return;
            }
        }

        if (updateStatus)
        {
            GlobalStatusText.Text = "SSH session disconnected.";
        }
    }

    /// <summary>
    /// Recomputes every connection-dependent control from the current state. "Connected" requires
    /// both a connection record and an open socket.
    /// </summary>
    private void UpdateConnectionUi()
    {
        // Handlers such as TextChanged and Checked can fire during InitializeComponent, before
        // named elements are assigned.
        if (ConnectButton is null)
        {
            return;
        }
        var connected = _connection is not null && _socket?.State == WebSocketState.Open;
        var server = SelectedServer;
        ConnectButton.Content = _connecting ? "Connecting…" : (connected ? "Disconnect" : "Connect  →");
        ConnectButton.IsEnabled = !_connecting && !_changingServer && SelectedServer is not null;
        ServerList.IsEnabled = !_connecting && !_changingServer;
        ConnectionStatusText.Text = _connecting ? "Connecting…" : (connected ? "Connected" : "Disconnected");
        ConnectionDot.Fill = new SolidColorBrush(connected ? Color.FromRgb(90, 224, 186) : Color.FromRgb(107, 122, 141));
        foreach (ServerTile tile in ServerList.Items)
        {
            // Only the tile of the server that owns the current connection shows as connected.
            tile.IsConnected = connected && tile.Server.Id == _connection?.ServerId;
        }
        ExecutionTargetText.Text = server is null
            ? "Commands run directly on the selected server through your SSH connection."
            : connected
                ? $"Runs directly on {server.Name} as {server.Username} through your SSH connection. Uses a separate shell."
                : $"Connect to {server.Name} to run commands directly on that server as {server.Username}.";
        ReviewTargetText.Text = server is null
            ? "I reviewed this exact command and the selected server."
            : $"I reviewed this exact command for {server.Name}.";
        // These are the same conditions Run_Click rechecks before sending.
        RunButton.IsEnabled = connected && ReviewCheck.IsChecked == true && !string.IsNullOrWhiteSpace(CommandBox.Text);
    }

    /// <summary>
    /// Calls a method on the page's bridge object, passing the argument as JSON so strings arrive
    /// as quoted, escaped literals. For example, ("setActive", true) produces
    /// "window.controlTerminal?.setActive(true);". The method name is inserted as-is, and this
    /// class only passes fixed names. The optional chaining makes the call do nothing if the bridge
    /// is absent.
    /// </summary>
    private async Task TerminalScriptAsync(string method, object? argument = null)
    {
        if (!_terminalReady || TerminalView.CoreWebView2 is null)
        {
            return;
        }
        var serialized = argument is null ? "" : JsonSerializer.Serialize(argument);
        await TerminalView.ExecuteScriptAsync($"window.controlTerminal?.{method}({serialized});");
    }

    private async void ClearTerminal_Click(object sender, RoutedEventArgs e)
    {
        await TerminalScriptAsync("clear");
    }

    /// <summary>
    /// Diagnostic run that writes a JSON report. It loads the terminal, waits up to 15 seconds for
    /// "ready", then evaluates a probe of the page's scripts, bridge, origin and size. No SSH
    /// connection is opened, so sshConnected is always false. A timeout or fault writes ok false
    /// with the message.
    /// </summary>
    internal async Task TerminalSmokeAsync(string reportPath)
    {
        object result;
        try
        {
            await InitializeTerminalAsync();
            await _terminalInitialized.Task.WaitAsync(TimeSpan.FromSeconds(15));
            using var document = JsonDocument.Parse(await TerminalView.ExecuteScriptAsync(
                "({xtermLoaded:typeof Terminal==='function',fitAddonLoaded:typeof FitAddon!=='undefined'," +
                "bridgeReady:!!window.controlTerminal,origin:location.origin,size:window.controlTerminal?.size()})"));
            // Cloning lets the element outlive the JsonDocument, which is disposed at the end of
            // this block.
            result = new { ok = true, sshConnected = false, report = document.RootElement.Clone() };
        }
        catch (Exception exception)
        {
            result = new { ok = false, sshConnected = false, error = exception.Message };
        }
        Directory.CreateDirectory(Path.GetDirectoryName(reportPath)!);
        File.WriteAllText(reportPath, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Any status failure is shown in the header instead of being thrown, so callers in finally
    /// blocks and after dialogs are not interrupted.
    /// </summary>
    private async Task RefreshAiStatusAsync()
    {
        try
        {
            var status = await _companion.StatusAsync(_lifetime.Token);
            AiStatusText.Text = status.SignedIn
                ? "ChatGPT · " + (status.Email ?? "signed in")
                : "ChatGPT · sign in from Settings";
        }
        catch (Exception exception)
        {
            AiStatusText.Text = "ChatGPT · " + exception.Message;
        }
    }

    /// <summary>
    /// Only drafts a command; nothing is sent to the server. The result is discarded if the
    /// selection changed during the request, so a draft for one server never lands on another.
    /// </summary>
    private async void Draft_Click(object sender, RoutedEventArgs e)
    {
        if (_loadingDraft)
        {
            return;
        }
        if (App.Preview)
        {
            AssistantMessageText.Text = "Sign in to your gateway and ChatGPT to create a command draft.";
            return;
        }
        var server = SelectedServer;
        if (server is null || string.IsNullOrWhiteSpace(PromptBox.Text))
        {
            AssistantMessageText.Text = "Describe what you want this server to do.";
            return;
        }
        _loadingDraft = true;
        DraftButton.IsEnabled = false;
        AssistantMessageText.Text = "ChatGPT is preparing a command. It will not run automatically.";
        try
        {
            var draft = await _companion.DraftAsync(server, PromptBox.Text.Trim(), _lifetime.Token);
            if (SelectedServer?.Id != server.Id)
            {
                return;
            }
            // The order matters. Setting the text raises TextChanged, which clears _draft, and
            // _loadingDraft stops it from marking the text as edited. The new draft is stored
            // afterwards so it survives.
            CommandBox.Text = draft.Command;
            _draft = draft;
            ExplanationText.Text = draft.Explanation;
            // "low", in any case, gets the calm colour; every other risk value gets the warning
            // colour.
            RiskText.Text = draft.Risk.ToUpperInvariant();
            RiskText.Foreground = new SolidColorBrush(draft.Risk.Equals("low", StringComparison.OrdinalIgnoreCase)
                ? Color.FromRgb(90, 224, 186) : Color.FromRgb(243, 184, 114));
            AssistantMessageText.Text = $"Review the command for {server.Name} before running it directly on that server.";
        }
        catch (Exception exception)
        {
            AssistantMessageText.Text = LoginWindow.FriendlyError(exception);
        }
        finally
        {
            _loadingDraft = false;
            DraftButton.IsEnabled = true;
            // Runs after every attempt, successful or not, so the header shows the companion's
            // sign-in state.
            await RefreshAiStatusAsync();
        }
    }

    /// <summary>
    /// Rechecks all enabling conditions, since the button state can lag behind the socket. The
    /// draft Id is attached only when the text equals the draft's command exactly. The review tick
    /// is cleared before sending, so each run needs a new review.
    /// </summary>
    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (_connection is null || _socket?.State != WebSocketState.Open || ReviewCheck.IsChecked != true || string.IsNullOrWhiteSpace(CommandBox.Text))
        {
            return;
        }
        var command = CommandBox.Text;
        var draftId = _draft?.Command == command ? _draft.Id : null;
        ReviewCheck.IsChecked = false;
        try
        {
            await SendFrameAsync(new TerminalClientMessage("run", Command: command, DraftId: draftId));
            AssistantMessageText.Text = "Command sent for execution. Watch the terminal for output.";
        }
        catch (Exception exception)
        {
            AssistantMessageText.Text = "Command could not be sent: " + exception.Message;
        }
    }

    /// <summary>
    /// Any change to the command text clears the review tick and drops the draft link. A draft
    /// present outside draft loading means the user edited it, so the AI explanation and risk are
    /// replaced.
    /// </summary>
    private void CommandBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (ReviewCheck is null)
        {
            return;
        }
        ReviewCheck.IsChecked = false;
        if (_draft is not null && !_loadingDraft)
        {
            RiskText.Text = "EDITED";
            RiskText.Foreground = new SolidColorBrush(Color.FromRgb(243, 184, 114));
            ExplanationText.Text = "You edited this command. The previous AI explanation and risk estimate no longer apply. Review its effects before running.";
        }
        _draft = null;
        UpdateConnectionUi();
    }

    private void ReviewCheck_Changed(object sender, RoutedEventArgs e) => UpdateConnectionUi();

    /// <summary>
    /// The status is refreshed after the modal closes because sign-in can change in Settings.
    /// </summary>
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        new SettingsWindow(_gateway, _user, _companion) { Owner = this }.ShowDialog();
        await RefreshAiStatusAsync();
    }

    private void Team_Click(object sender, RoutedEventArgs e)
    {
        if (_gateway is null)
        {
            GlobalStatusText.Text = "Team management is available after signing in.";
            return;
        }
        new TeamWindow(_gateway, _user) { Owner = this }.ShowDialog();
    }

    private void Audit_Click(object sender, RoutedEventArgs e)
    {
        if (_gateway is null)
        {
            GlobalStatusText.Text = "Audit history is available after signing in.";
            return;
        }
        new AuditWindow(_gateway) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Disconnects first, then logs out with a 6-second timeout. IO or access errors mean the saved
    /// sign-in may remain, so device remembering is switched off and the user is told. Any other
    /// logout failure is ignored. The login window becomes the application's main window before
    /// this one closes.
    /// </summary>
    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (_loggedOut)
        {
            return;
        }
        _loggedOut = true;
        string? message = null;
        await DisconnectAsync(updateStatus: false);
        if (_gateway is not null)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            try
            {
                await _gateway.LogoutAsync(timeout.Token);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                try
                {
                    (DesktopSettings.Load() with { RememberDevice = false }).Save();
                }
                catch (Exception settingsException) when (settingsException is IOException or UnauthorizedAccessException)
                {
                }
                message = "Couldn't completely remove the saved sign-in. Please sign in and sign out again when the gateway is reachable.";
            }
            catch
            {
            }
        }
        // If the window began closing during the awaits, no login window is opened.
        if (_closing)
        {
            return;
        }
        var login = new LoginWindow(restoreSession: false, message);
        Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    /// <summary>
    /// Closes owned dialogs, ends the session and clears the terminal, prompt and command, so
    /// nothing from the expired session stays visible. _closing is rechecked after each await.
    /// </summary>
    private async void Gateway_AuthenticationRequired(object? sender, EventArgs e)
    {
        if (_loggedOut || _closing)
        {
            return;
        }
        _loggedOut = true;
        foreach (var window in OwnedWindows.Cast<Window>().ToArray())
        {
            window.Close();
        }
        await DisconnectAsync(updateStatus: false);
        if (_closing)
        {
            return;
        }
        await TerminalScriptAsync("clear");
        PromptBox.Clear();
        CommandBox.Clear();
        if (_closing)
        {
            return;
        }
        var login = new LoginWindow(restoreSession: false);
        Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    /// <summary>
    /// The first pass cancels the close because async cleanup cannot finish inside the event. It
    /// then cancels all work, disconnects, unsubscribes and disposes the gateway and companion, and
    /// calls Close again; the _closing check lets that second close through.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closing)
        {
            return;
        }
        e.Cancel = true;
        _closing = true;
        _lifetime.Cancel();
        await DisconnectAsync(updateStatus: false);
        if (_gateway is not null)
        {
            _gateway.AuthenticationRequired -= Gateway_AuthenticationRequired;
            _gateway.Dispose();
        }
        if (_companion is IAsyncDisposable asyncCompanion)
        {
            await asyncCompanion.DisposeAsync();
        }
        else
        {
            (_companion as IDisposable)?.Dispose();
        }
        TerminalView.Dispose();
        _lifetime.Dispose();
        Close();
    }

    /// <summary>
    /// Fixed sample servers shown only in preview mode; Connect never contacts them there.
    /// </summary>
    private static ServerSummary[] PreviewServers() =>
    [
        new("alnera-cp", "cp.alnera.example", "203.0.113.10", 22, "root", "Alnera · Control panel"),
        new("alnera-cp03", "cp03.alnera.example", "203.0.113.11", 22, "root", "Alnera · Control panel"),
        new("alnera-cp02", "cp02.alnera.example", "203.0.113.12", 22, "root", "Alnera · Control panel"),
        new("zenmevan-server01", "server01.zenmevan.example", "203.0.113.13", 22, "root", "Zenmevan · Compute"),
        new("zenmevan-cp", "cp.zenmevan.example", "203.0.113.14", 22, "root", "Zenmevan · Control panel"),
        new("backup", "Backup server", "203.0.113.15", 22, "root", "Infrastructure · Backup"),
        new("alnera-webserver01", "webserver01.alnera.example", "203.0.113.16", 22, "root", "Alnera · Web server")
    ];
}
