/*
 * Installs the running copy for the current Windows user by copying its whole folder to
 * LocalApplicationData\Programs\ZenmeVanControl and adding a Start menu shortcut through the
 * WScript.Shell COM object. The window's single button runs Install on a worker thread. On success
 * the button becomes Close; on failure it is re-enabled so the user can retry. CopyDirectory walks
 * the tree recursively and aborts on any reparse point in the source or at an existing destination
 * path.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zenmevan.Control.Desktop;

sealed class InstallWindow : Window
{
    private readonly TextBlock _message;
    private readonly Button _install;
    /// <summary>
    /// Once an install has succeeded, the next click closes the window instead of installing again.
    /// </summary>
    private bool _installed;
    public InstallWindow()
    {
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 20), Foreground = Brushes.LightGray };
        _install = new Button { Content = "Install ZenmeVan Control", Padding = new Thickness(24, 12, 24, 12), HorizontalAlignment = HorizontalAlignment.Left };
        Title = "Install ZenmeVan Control"; Width = 580; Height = 290; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(14, 23, 35)); Foreground = Brushes.White;
        _message.Text = "Install for this Windows account and add a Start menu shortcut. Your account settings and ChatGPT sign-in remain in your personal application data.";
        Content = new StackPanel { Margin = new Thickness(32), Children = { new TextBlock { Text = "ZenmeVan Control", FontSize = 26, FontWeight = FontWeights.SemiBold },
            _message, _install } };
        _install.Click += async (_, _) =>
        {
            if (_installed) { Close(); return; }
            // Disabled while copying, so a second click cannot start an overlapping install.
            _install.IsEnabled = false;
            try
            {
                // Task.Run keeps the file copy off the UI thread; the await resumes on the UI
                // thread, so the controls can be updated afterwards.
                string target = await Task.Run(Install);
                _message.Text = "Installed successfully. Open ZenmeVan Control from the Start menu.\n\n" + target;
                _installed = true; _install.Content = "Close"; _install.IsEnabled = true;
            }
            catch (Exception error)
            {
                _message.Text = "Installation could not finish. Close any running copy of ZenmeVan Control and try again.\n\n" + error.Message;
                _install.IsEnabled = true;
            }
        };
    }
    private static string Install()
    {
        // The trailing separator is trimmed from both sides so that BaseDirectory's trailing
        // backslash does not hide a match with the target.
        string source = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZenmeVanControl");
        // Running from the install folder itself would copy the directory onto itself, so that
        // case is refused.
        if (string.Equals(source, Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This copy is already in the installation directory.");
        // Both file checks require the complete extracted package before anything is copied.
        if (!File.Exists(Path.Combine(source, "Zenmevan.Control.exe"))) throw new InvalidOperationException("Extract the full Windows release archive before installing.");
        if (!File.Exists(Path.Combine(source, "Terminal", "index.html"))) throw new InvalidOperationException("The terminal files are missing. Extract the complete release archive.");
        CopyDirectory(source, target);
        string startFolder = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        Directory.CreateDirectory(startFolder);
        // These are declared outside the try so the finally block can release whichever COM
        // objects were actually created.
        object? shell = null; object? shortcut = null;
        try
        {
            // Late-bound reflection calls are used here, so no COM interop assembly is needed.
            Type type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("The Windows shortcut service is unavailable.");
            shell = Activator.CreateInstance(type);
            shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [Path.Combine(startFolder, "ZenmeVan Control.lnk")]);
            Type shortcutType = shortcut!.GetType();
            string executable = Path.Combine(target, "Zenmevan.Control.exe");
            shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, [executable]);
            shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, [target]);
            // The ",0" suffix selects the first icon resource in the executable.
            shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, [executable + ",0"]);
            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
        finally { if (shortcut != null) Marshal.FinalReleaseComObject(shortcut); if (shell != null) Marshal.FinalReleaseComObject(shell); }
        return target;
    }
    private static void CopyDirectory(string source, string destination)
    {
        // Refuses the copy when the source or an existing destination is a symlink or junction;
        // the check repeats at every recursion level.
        if (((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) ||
            (Directory.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0))
            throw new InvalidOperationException("Linked installation directories are unsupported.");
        Directory.CreateDirectory(destination);
        foreach (string entry in Directory.EnumerateFileSystemEntries(source))
        {
            FileAttributes attributes = File.GetAttributes(entry);
            // One linked entry aborts the whole copy, and entries copied before it stay in place.
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("The package contains an unsupported linked item.");
            string target = Path.Combine(destination, Path.GetFileName(entry));
            // An existing target file that is a link also aborts; ordinary existing files are
            // overwritten by File.Copy.
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("An installation file is a link.");
            // Subdirectories recurse, so the link checks apply to the whole tree.
            if ((attributes & FileAttributes.Directory) != 0) CopyDirectory(entry, target); else File.Copy(entry, target, true);
        }
    }
}
