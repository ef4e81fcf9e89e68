using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Privilix.Setup;

/// <summary>
/// The setup's start: one window with the scene, a progress bar and a status line, and the
/// install run off the UI thread once the window is up.
/// </summary>
internal static class Program
{
    /// <summary>The name that this setup's folders in <see cref="Payload.TempFolder"/> start with.</summary>
    private const string Tag = "BelviRa";

    [STAThread]
    public static void Main(string[] args)
    {
        // The application comes first, so that the window is its own and closing it ends the program.
        var app = new Application();
        var bar = new ProgressBar { Maximum = 1, Height = 8, Margin = new Thickness(24, 0, 24, 8) };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 0, 24, 16) };
        var panel = new StackPanel { Width = 424 };
        panel.Children.Add(new CaptureScene());
        panel.Children.Add(bar);
        panel.Children.Add(status);
        var window = new Window
        {
            Title = "BelviRa Setup", Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.CanMinimize,
        };

        var run = new MsiRun { LogPath = Path.Combine(Payload.TempFolder, "install.log") };
        // Both the copy out of the setup file and the installer report through here; an empty step
        // leaves the status line as it is.
        void Show(double value, string step) => window.Dispatcher.BeginInvoke(() =>
        {
            bar.Value = value;
            if (step.Length > 0) status.Text = step;
        });
        run.Progress += Show;
        bool running = false;
        window.Closing += (_, e) =>
        {
            // The window stays until the installer has stopped, so what it undid can be shown.
            if (!running) return;
            e.Cancel = true;
            run.Cancel();
        };
        window.Loaded += async (_, _) =>
        {
            var handle = new WindowInteropHelper(window).Handle;
            running = true;
            status.Text = await Task.Run(() => Install(run, handle, args, value => Show(value, "")));
            running = false;
        };
        app.Run(window);
    }

    /// <returns>The sentence that the status line ends on.</returns>
    private static string Install(MsiRun run, IntPtr window, string[] args, Action<double> progress)
    {
        var payload = Payload.Read();
        if (payload is null) return "This setup file carries no installer.";

        if (Directory.Exists(Payload.TempFolder))
            foreach (var folder in Directory.EnumerateDirectories(Payload.TempFolder, Payload.ExtractFolderPattern(Tag)))
                Payload.TryDeleteFolder(folder);

        ExtractedMsi msi;
        try { msi = payload.Extract(Tag, progress); }
        catch (Exception e) when (e is IOException or InvalidDataException) { return e.Message; }

        using (msi)
        {
            var upgradeCode = Msi.PackageProperty(msi.Path, "UpgradeCode");
            var version = Version.TryParse(Msi.PackageProperty(msi.Path, "ProductVersion"), out var parsed) ? parsed : new Version(0, 0);
            var installed = Msi.Find(upgradeCode);

            bool uninstall = args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase);
            uint result = Msi.Success;
            if (uninstall)
            {
                foreach (var product in installed)
                {
                    result = run.Remove(window, product.ProductCode);
                    if (result is not (Msi.Success or Msi.RebootRequired)) break;
                }
            }
            else if (installed.Any(product => product.Version > version))
                result = Msi.NewerInstalled;
            else
                result = run.Install(window, msi.Path, "REBOOT=ReallySuppress");

            return result switch
            {
                Msi.Success => uninstall ? "BelviRa has been removed." : "BelviRa is installed.",
                Msi.RebootRequired => "Done. Restart Windows to finish.",
                Msi.UserExit => "The setup was cancelled, and nothing was changed.",
                Msi.AnotherInstall => "Another installation is running. Let it finish, then run this setup again.",
                Msi.NewerInstalled => "A newer version of BelviRa is already installed.",
                _ => $"{(run.LastError.Length > 0 ? run.LastError : $"The installer stopped with code {result}.")} Its log is {run.LogPath}",
            };
        }
    }
}
