/*
 * Records application messages both to a rotating log file and to an in-memory list bound to the
 * UI. Each level method goes through Add, which writes the line to disk on the caller's thread and
 * then hands the list update and the EntryAdded event to the UI dispatcher. File writes from every
 * instance wait on one static lock.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Threading;
using AppBack.Infrastructure;
using AppBack.Models;

namespace AppBack.Services;

public sealed class LogService
{
    private static readonly object FileLock = new();
    /// <summary>
    /// This is 2 MiB (2,097,152 bytes). It is checked before each write, so the file can go past it
    /// by one line before it is rotated.
    /// </summary>
    private const long MaxLogSize = 2 * 1024 * 1024;

    public event Action<LogEntry>? EntryAdded;
    public string LogFilePath => System.IO.Path.Combine(AppPaths.Logs, "app.log");

    public ObservableCollection<LogEntry> Entries { get; } = new();

    public LogService()
    {
        AppPaths.EnsureCreated();
        WriteFile($"===== Запуск {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} =====");
    }

    public void Info(string message) => Add("info", message);
    public void Success(string message) => Add("success", message);
    public void Warn(string message) => Add("warn", message);
    public void Error(string message) => Add("error", message);

    public void Clear() => Dispatch(() => Entries.Clear());

    private void Add(string level, string message)
    {
        var entry = new LogEntry(DateTimeOffset.Now, level, message);
        WriteFile($"{entry.Time:yyyy-MM-dd HH:mm:ss} [{level}] {message}");
        Dispatch(() =>
        {
            Entries.Add(entry);
            while (Entries.Count > 800) Entries.RemoveAt(0);
            EntryAdded?.Invoke(entry);
        });
    }

    private void WriteFile(string line)
    {
        try
        {
            lock (FileLock)
            {
                var path = LogFilePath;
                var info = new System.IO.FileInfo(path);
                if (info.Exists && info.Length > MaxLogSize)
                {
                    var old = System.IO.Path.Combine(AppPaths.Logs, "app.old.log");
                    // Rotation keeps at most one previous file, because an earlier app.old.log is
                    // overwritten.
                    System.IO.File.Move(path, old, overwrite: true);
                }
                System.IO.File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    private static void Dispatch(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no application, or when already on the UI thread, the action runs inline. Otherwise
        // it is queued and may run after Add has returned.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
