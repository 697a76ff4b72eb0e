/*
 * Shows the installer window or, when the exact argument /S is present, installs headlessly. The
 * silent path reads /NS and /D= from the command line, runs InstallerEngine, and exits with code 0
 * on success or 2 on any exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Dorvarix.Studio.Installer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Fills a missing or blank windir from SystemRoot before any other startup work runs.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("windir")))
        {
            var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
            if (!string.IsNullOrWhiteSpace(systemRoot))
            {
                Environment.SetEnvironmentVariable("windir", systemRoot);
            }
        }

        base.OnStartup(e);
        if (e.Args.Any(arg => string.Equals(arg, "/S", StringComparison.Ordinal)))
        {
            // With no window open, the app stays alive until RunSilentAsync calls Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = RunSilentAsync(e.Args);
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    private async Task RunSilentAsync(string[] args)
    {
        var createShortcut = !args.Any(arg => string.Equals(arg, "/NS", StringComparison.Ordinal));
        // For example, /D=C:\Apps\Dorvarix yields C:\Apps\Dorvarix. A bare /D= gives an empty
        // string, which falls back to the preferred directory.
        var requestedDirectory = args.FirstOrDefault(arg => arg.StartsWith("/D=", StringComparison.Ordinal))?[3..];
        var engine = new InstallerEngine();
        var target = string.IsNullOrWhiteSpace(requestedDirectory)
            ? engine.GetPreferredInstallDirectory()
            : requestedDirectory;

        try
        {
            await engine.InstallAsync(target, createShortcut, CancellationToken.None);
            Shutdown(0);
        }
        catch
        {
            Shutdown(2);
        }
    }
}
