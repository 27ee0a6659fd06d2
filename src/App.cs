/*
 * Starts the WPF app: it hooks three global exception sources to a diagnostics writer, applies the
 * dark Mica theme, then opens the main window or, if any argument equals --selftest ignoring case,
 * runs the self-test without a window and exits with its result code. Each exception report is
 * appended to up to three log files. UI-thread exceptions are marked handled, logged and shown in
 * at most one dialog at a time.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using AppBack.Infrastructure;
using AppBack.Services;
using Wpf.Ui.Appearance;

namespace AppBack;

/// <summary>Корневое приложение: применяет WPF-UI, открывает главное окно.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set while the error dialog is open. MessageBox.Show keeps dispatching messages, so further
    /// UI exceptions during that time are only logged.
    /// </summary>
    private bool _errorDialogOpen;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            WriteStartupDiagnostics("AppDomain.UnhandledException", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteStartupDiagnostics("TaskScheduler.UnobservedTaskException", args.Exception);
            args.SetObserved();
        };
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        UpdateService.CleanupOldBackup();
        try
        {
            ApplicationThemeManager.Apply(ApplicationTheme.Dark, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
            if (e.Args.Any(a => string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase)))
            {
                // No window is opened, so only the Shutdown call in RunSelfTestAsync ends the
                // process.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _ = RunSelfTestAsync();
                return;
            }

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            WriteStartupDiagnostics("OnStartup", ex);
            // A failure to show the message is ignored, so Shutdown(1) still runs.
            try { MessageBox.Show($"Не удалось запустить приложение:\n\n{ex.Message}\n\nПодробности: {StartupLogPath}", "Верни приложение", MessageBoxButton.OK, MessageBoxImage.Error); }
            catch { }
            Shutdown(1);
        }
    }

    private static string StartupLogPath => System.IO.Path.Combine(AppContext.BaseDirectory, "startup-error.log");

    private static void WriteStartupDiagnostics(string source, Exception? exception)
    {
        string line = $"{DateTimeOffset.Now:O} [{source}]{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}";
        // Each path is tried on its own, so one unwritable location does not stop the others. A
        // record is an ISO 8601 timestamp, the source in brackets, the exception text and a blank
        // line.
        foreach (string path in new[] { StartupLogPath, System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AppBack-startup-error.log"), System.IO.Path.Combine(AppPaths.Logs, "startup-error.log") })
        {
            try
            {
                string directory = System.IO.Path.GetDirectoryName(path)!;
                // GetDirectoryName can return an empty string, and that case is skipped.
                if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
                System.IO.File.AppendAllText(path, line);
            }
            catch { }
        }
    }

    private async Task RunSelfTestAsync()
    {
        // A self-test that throws still ends the process, with 1 as for a failed check.
        var code = 1;
        try { code = await SelfTest.RunAsync(); }
        catch (Exception ex) { WriteStartupDiagnostics("SelfTest", ex); }
        Shutdown(code);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the application running instead of terminating.
        e.Handled = true;
        WriteStartupDiagnostics("DispatcherUnhandledException", e.Exception);
        try { AppServices.Log.Error("Непредвиденная ошибка: " + e.Exception.Message); }
        catch { }
        if (_errorDialogOpen) return;          // один диалог — без каскада от соседних ошибок
        _errorDialogOpen = true;
        try
        {
            MessageBox.Show("Произошла непредвиденная ошибка:\n\n" + e.Exception.Message +
                            "\n\nПодробности — на странице «Журнал».", "Верни приложение",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { _errorDialogOpen = false; }
    }
}
