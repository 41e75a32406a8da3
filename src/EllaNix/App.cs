using System.IO;
using System.Threading;
using System.Windows;
using EllaNix.Core;

namespace EllaNix;

/// <summary>One instance only. A second launch with a evneviahub:// link hands the link to
/// the running hub; otherwise it just activates the hub. Either way it then exits.</summary>
public partial class App : Application
{
    private const string MutexName = "Local\\EvneviaHub.SingleInstance";
    private const string ActivateEventName = "Local\\EvneviaHub.Activate";

    private Mutex? _mutex;
    private EventWaitHandle? _activate;

    /// <summary>The handoff file, because a named event carries no payload. argv carries the
    /// link on first launch.</summary>
    private static string CommandPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvneviaHub", "command.txt");

    public App()
    {
        Evnevia.Shared.CrashLog.Install(this, "Evnevia Hub");
        System.Windows.Media.TextOptions.TextFormattingModeProperty.OverrideMetadata(
            typeof(Window),
            new FrameworkPropertyMetadata(
                System.Windows.Media.TextFormattingMode.Display,
                FrameworkPropertyMetadataOptions.Inherits));
        FrameworkElement.UseLayoutRoundingProperty.OverrideMetadata(
            typeof(Window),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The installer's helper process runs the batch here: one program, one mode,
        // decided by the first argument.
        if (e.Args is ["--install-batch", var appId, var sourceDir])
        {
            // With no window, explicit mode keeps the app alive until Shutdown, which carries the
            // helper's exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(BatchInstall.RunHelper(appId, sourceDir));
            return;
        }

        var link = HubUri.FromArgs(e.Args);
        var startHidden = e.Args.Contains("--tray");

        // The process takes ownership at creation. `first` is false when another hub already holds
        // the mutex. The field keeps the mutex alive for the whole run.
        _mutex = new Mutex(true, MutexName, out var first);
        // Both instances open the same event. AutoReset means each Set wakes the waiting thread
        // exactly once.
        _activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);

        if (!first)
        {
            // Already running: hand over the link, then activate.
            if (link is not null && HubUri.Parse(link) is not null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(CommandPath)!);
                    File.WriteAllText(CommandPath, link);
                }
                catch { /* the activation below still finds the window */ }
            }

            // At login into the tray is the normal case, and nobody asked for the window.
            if (!startHidden) _activate.Set();
            Shutdown();
            return;
        }

        // A previous run may have exited without consuming its handoff.
        try { File.Delete(CommandPath); } catch { }

        // A window hidden to the tray must not end the process; only closing the window shuts
        // down.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var w = new MainWindow(startHidden, link);
        MainWindow = w;
        w.Closed += (_, _) => Shutdown();
        if (!startHidden) w.Show();

        // Second launches of an instance waiting in the tray come through here.
        new Thread(() =>
        {
            // Blocks for the life of the process. IsBackground lets the process exit while this
            // thread waits.
            while (_activate.WaitOne())
            {
                string? pending = null;
                try
                {
                    if (File.Exists(CommandPath))
                    {
                        pending = File.ReadAllText(CommandPath);
                        // Deleting after reading means a link is handled once, even if activation
                        // fires again.
                        File.Delete(CommandPath);
                    }
                }
                catch { /* best-effort */ }

                // Window calls must run on the UI thread.
                Dispatcher.BeginInvoke(() =>
                {
                    w.BringToFront();
                    if (pending is not null) w.HandleLink(pending);
                });
            }
        })
        { IsBackground = true, Name = "HubActivate" }.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A second instance never owns the mutex, and the batch path has none, so ReleaseMutex may
        // throw here.
        try { _mutex?.ReleaseMutex(); } catch { }
        base.OnExit(e);
    }
}
