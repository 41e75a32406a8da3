using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Evnevia.Shared;

// Last-resort protection against mid-session crashes. An exception escaping to the
// dispatcher is logged, a localized message is shown instead, and the app stays alive.
internal static class CrashLog
{
    private static string _appName = "App";
    private static readonly object _lock = new();
    private static int _dialogOpen;
    private const int MaxLogFiles = 10;

    /// <summary>
    /// Crash logs live under LocalAppData per app name, so each app in the suite prunes only its
    /// own logs.
    /// </summary>
    internal static string LogDirectory => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Evnevia", _appName, "logs");

    internal static void Install(Application app, string appName)
    {
        // appName is interpolated into a path, so strip anything path-shaped (the suites
        // pass display names like "Dědictví" — the accents are fine, separators are not).
        _appName = string.Concat(appName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));

        // Only this handler shows a dialog. The other two run off the UI thread or during
        // shutdown, so they only log.
        app.DispatcherUnhandledException += (_, e) =>
        {
            string path = Write("UI", e.Exception);
            ShowDialog(e.Exception, path);
            // Marking the exception handled keeps the dispatcher loop running. Without it the app
            // terminates.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.IsTerminating ? "FATAL" : "DOMAIN", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("TASK", e.Exception);
            // Marks the exception observed so the runtime treats it as handled.
            e.SetObserved();
        };
    }

    internal static string Write(string kind, Exception ex)
    {
        try
        {
            // Writes can come from the UI thread, the finalizer thread and worker threads at once.
            // The lock serializes appending and pruning.
            lock (_lock)
            {
                Directory.CreateDirectory(LogDirectory);
                // One file per local day, e.g. crash-2024-03-09.log. The zero-padded date makes
                // name order match age, which Prune relies on.
                string path = Path.Combine(LogDirectory, $"crash-{DateTime.Now:yyyy-MM-dd}.log");
                var asm = System.Reflection.Assembly.GetEntryAssembly()?.GetName();
                string entry = $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} [{kind}] {asm?.Name} {asm?.Version} | " +
                               $"{System.Environment.OSVersion} | .NET {System.Environment.Version} | {CultureInfo.CurrentCulture.Name}{System.Environment.NewLine}{ex}{System.Environment.NewLine}{System.Environment.NewLine}";
                File.AppendAllText(path, entry);
                Prune();
                return path;
            }
        }
        catch
        {
            return null;   // logging must never be the thing that crashes
        }
    }

    private static void Prune()
    {
        // Names sort newest first, so everything past the tenth file, meaning the ten newest days,
        // is deleted.
        foreach (var old in new DirectoryInfo(LogDirectory).GetFiles("crash-*.log")
                     .OrderByDescending(f => f.Name).Skip(MaxLogFiles))
        {
            // A file that cannot be deleted, e.g. one held open, is left and retried on the next
            // write.
            try { old.Delete(); } catch { }
        }
    }

    // Only one crash dialog at a time — further exceptions while it is open are just logged.
    private static void ShowDialog(Exception ex, string logPath)
    {
        // MessageBox.Show pumps messages, so another dispatcher exception can re-enter here on the
        // same thread. A lock would not block that, but this flag does.
        if (Interlocked.Exchange(ref _dialogOpen, 1) == 1)
        {
            return;
        }
        try
        {
            string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            string title = lang switch
            {
                "sk" => "Nastala neočakávaná chyba. Aplikácia pokračuje, ale posledná akcia sa nemusela dokončiť.",
                "cs" => "Došlo k neočekávané chybě. Aplikace pokračuje, ale poslední akce se nemusela dokončit.",
                "de" => "Ein unerwarteter Fehler ist aufgetreten. Die App läuft weiter, die letzte Aktion wurde evtl. nicht abgeschlossen.",
                _ => "An unexpected error occurred. The app keeps running, but the last action may not have completed.",
            };
            // When logging failed (null path), the message omits the log location.
            string where = logPath == null ? "" : lang switch
            {
                "sk" => "\n\nZáznam o chybe: " + logPath,
                "cs" => "\n\nZáznam o chybě: " + logPath,
                "de" => "\n\nFehlerprotokoll: " + logPath,
                _ => "\n\nError log: " + logPath,
            };
            MessageBox.Show(title + "\n\n" + ex.Message + where, _appName,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
            // no message box available — the app is presumably already shutting down
        }
        finally
        {
            // Reset even if Show throws, so later crashes can show a dialog again.
            Interlocked.Exchange(ref _dialogOpen, 0);
        }
    }
}
