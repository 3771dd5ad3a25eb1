/*
 * Starts the desktop client in a mode chosen from command-line switches: a per-user installer, a
 * design preview of the workspace with no gateway, or the normal sign-in window. The Preview flag
 * is set once here and only read elsewhere. The terminal-smoke and screenshot switches each take
 * the following argument as an output path. They run their work after the window is shown, then
 * shut the application down.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Zenmevan.Control.Companion;
using Zenmevan.Control.Contracts;

namespace Zenmevan.Control.Desktop;

public partial class App : Application
{
    public static bool Preview { get; private set; }
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // "--install" returns before anything else is set up, so Preview stays false and no
        // unhandled-exception handler is attached.
        if (e.Args.Contains("--install")) { var installer = new InstallWindow(); MainWindow = installer; installer.Show(); return; }
        // "--terminal-smoke" implies preview, so a smoke run opens the workspace without signing
        // in.
        Preview = e.Args.Contains("--preview") || e.Args.Contains("--terminal-smoke");
        // Setting Handled keeps the application running after a UI-thread exception; the user sees
        // only the exception message.
        DispatcherUnhandledException += static (_, args) =>
        {
            MessageBox.Show(args.Exception.Message, "Zenmevan Control", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        // Either screenshot switch turns off restoring a remembered session, so the capture shows
        // the empty login form.
        Window window = Preview
            ? new MainWindow(null, new CurrentUser("preview", "Preview", "Design preview", "Owner"))
            : new LoginWindow(!e.Args.Contains("--screenshot-login") && !e.Args.Contains("--screenshot"));
        MainWindow = window;
        // The compact size is applied only to the workspace window, never to the login window.
        if (e.Args.Contains("--compact") && window is Zenmevan.Control.Desktop.MainWindow) { window.Width = 1120; window.Height = 720; }
        window.Show();
        int smokeFlag = Array.IndexOf(e.Args, "--terminal-smoke");
        // The smoke run needs a value after the flag and a workspace window; if the flag is the
        // last argument, nothing runs and the app stays open.
        if (smokeFlag >= 0 && smokeFlag + 1 < e.Args.Length && window is MainWindow desktop)
        {
            Dispatcher.BeginInvoke(async () =>
            {
                // Shut down even when the run throws (such as a report path it cannot write), so an
                // automated run never hangs.
                try { await desktop.TerminalSmokeAsync(Path.GetFullPath(e.Args[smokeFlag + 1])); }
                finally { Shutdown(); }
            });
        }
        int screenshotFlag = Array.IndexOf(e.Args, "--screenshot");
        // Array.IndexOf matches whole arguments, so "--screenshot" takes precedence when both
        // switches are given.
        if (screenshotFlag < 0) screenshotFlag = Array.IndexOf(e.Args, "--screenshot-login");
        if (screenshotFlag >= 0 && screenshotFlag + 1 < e.Args.Length)
        {
            string path = Path.GetFullPath(e.Args[screenshotFlag + 1]);
            // The 1800 ms delay gives the window time to lay out and render before it is captured.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                try
                {
                    window.UpdateLayout();
                    var root = (FrameworkElement)window.Content;
                    // The bitmap matches the content's actual size at 96 DPI, truncated to whole
                    // pixels.
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    var visual = new System.Windows.Media.DrawingVisual();
                    using (var context = visual.RenderOpen())
                        context.DrawRectangle(new System.Windows.Media.VisualBrush(root), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
                    bitmap.Render(visual);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    using var stream = File.Create(path);
                    encoder.Save(stream);
                }
                finally { Shutdown(); }
            };
            timer.Start();
        }
    }
}
