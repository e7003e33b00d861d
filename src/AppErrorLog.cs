/*
 * Records crash diagnostics and plain messages in a per-day UTF-8 file under a logs folder.
 * InstallHooks subscribes handlers to WinForms thread exceptions, AppDomain unhandled exceptions,
 * unobserved task exceptions and the WPF dispatcher, and each handler passes its error to one of
 * the two Write overloads. Both overloads build a block with a timestamp, the source and the
 * version, then hand it to Append. Append serializes writes under a shared lock and creates the
 * folder on demand. Write swallows its own failures, so logging cannot throw from inside a
 * handler.
 */
namespace VoiceInput.Windows;

using System.Text;
using System.Windows;
using System.Windows.Threading;
using VoiceInput.Core;
using WinFormsApp = System.Windows.Forms.Application;
using WinFormsUnhandledExceptionMode = System.Windows.Forms.UnhandledExceptionMode;

/// <summary>
/// Persists crash diagnostics to a daily error log file.
/// </summary>
internal static class AppErrorLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Set before any handler is added, so a repeat call returns early and does not subscribe the
    /// handlers a second time.
    /// </summary>
    private static bool _hooksInstalled;

    /// <summary>
    /// Computed once, when the type is initialized, from the user data directory.
    /// </summary>
    public static string LogDirectory { get; } = Path.Combine(PeltevelUserData.LocalDirectory, "logs");

    /// <summary>Today's log file path (UTF-8).</summary>
    public static string TodayLogPath =>
        Path.Combine(LogDirectory, $"error-{DateTime.Now:yyyyMMdd}.log");

    /// <summary>Install once per process. Safe to call multiple times.</summary>
    public static void InstallHooks()
    {
        if (_hooksInstalled)
        {
            return;
        }
        _hooksInstalled = true;

        // WinForms message-loop exceptions (tray + prompt TextBox can use this loop).
        try
        {
            // CatchException sends message-loop exceptions to the ThreadException handler below.
            // WinForms rejects this call once a window exists, which is why a failure here is
            // ignored.
            WinFormsApp.SetUnhandledExceptionMode(WinFormsUnhandledExceptionMode.CatchException);
        }
        catch
        {
            // Another host may already own the mode; ignore.
        }

        WinFormsApp.ThreadException += (_, e) => Write("WinForms.ThreadException", e.Exception);

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is typed as object. A non-Exception value is wrapped so that the
            // Exception overload of Write can still record its text.
            if (e.ExceptionObject is Exception ex)
            {
                Write($"AppDomain.UnhandledException (IsTerminating={e.IsTerminating})", ex);
            }
            else
            {
                Write(
                    $"AppDomain.UnhandledException (IsTerminating={e.IsTerminating})",
                    new Exception($"Non-Exception unhandled: {e.ExceptionObject?.ToString() ?? "null"}"));
            }
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marks the exception as observed, so the task runtime does not escalate it after it
            // has been logged.
            e.SetObserved();
        };

        try
        {
            // With no WPF application, CurrentDispatcher returns or creates the dispatcher of the
            // calling thread. The hook then covers only that thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            dispatcher.UnhandledException += (_, e) =>
            {
                Write("Wpf.Dispatcher.UnhandledException", e.Exception);
                // Marking the exception handled keeps the dispatcher loop, and with it the UI,
                // running after the error is logged.
                e.Handled = true;
            };
        }
        catch (Exception ex)
        {
            Write("InstallHooks.Dispatcher", ex);
        }

        Write("AppErrorLog", $"Hooks installed. Log file: {TodayLogPath}");
    }

    public static void Write(string source, Exception ex)
    {
        try
        {
            var sb = new StringBuilder(1024);
            // Each entry starts with a separator line holding a millisecond-precision local
            // timestamp, which makes entries easy to find in the file.
            sb.AppendLine($"----- {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} -----");
            sb.AppendLine($"Source: {source}");
            sb.AppendLine($"Peltevel {AppVersion.Display}");
            sb.AppendLine(ex.ToString());
            sb.AppendLine();
            Append(sb.ToString());
        }
        catch
        {
            // Must never throw from hooks.
        }
    }

    public static void Write(string source, string message)
    {
        try
        {
            var sb = new StringBuilder(256);
            sb.AppendLine($"----- {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} -----");
            sb.AppendLine($"Source: {source}");
            sb.AppendLine($"Peltevel {AppVersion.Display}");
            sb.AppendLine(message);
            sb.AppendLine();
            Append(sb.ToString());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shared serialized append; callers must not hold Gate for long.
    /// </summary>
    private static void Append(string text)
    {
        // Handlers can fire on any thread. The lock keeps two appends from interleaving or from
        // colliding on the same file.
        lock (Gate)
        {
            Directory.CreateDirectory(LogDirectory);
            // TodayLogPath is evaluated on every append, so an entry written after midnight goes
            // to the next day's file.
            File.AppendAllText(TodayLogPath, text, Encoding.UTF8);
        }
    }
}
