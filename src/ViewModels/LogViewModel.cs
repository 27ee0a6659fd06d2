/*
 * A view model over LogService: Entries is the service's own collection, and commands clear it,
 * open the log file in the shell or copy every entry to the clipboard. NavItem is an immutable
 * holder of a key, title, icon and page object.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using AppBack.Models;
using AppBack.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppBack.ViewModels;

public sealed partial class LogViewModel : ObservableObject
{
    private readonly LogService _log;

    public ObservableCollection<LogEntry> Entries => _log.Entries;

    public LogViewModel(LogService log)
    {
        _log = log;
    }

    [RelayCommand]
    private void Clear() => _log.Clear();

    [RelayCommand]
    private void OpenLogFile()
    {
        try
        {
            var path = _log.LogFilePath;
            // An empty file is created first so the shell has a file to open. Any failure in this
            // method is swallowed.
            if (!File.Exists(path))
                File.WriteAllText(path, string.Empty);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void CopyAll()
    {
        var sb = new StringBuilder();
        foreach (var entry in Entries)
            sb.AppendLine($"{entry.Time:HH:mm:ss} [{entry.Level}] {entry.Message}");
        try
        {
            // A clipboard failure is logged as a warning instead of being thrown.
            Clipboard.SetText(sb.ToString());
        }
        catch (Exception ex)
        {
            _log.Warn("Не удалось скопировать журнал: " + ex.Message);
        }
    }
}

public sealed class NavItem
{
    public NavItem(string key, string title, string icon, object page)
    {
        Key = key;
        Title = title;
        Icon = icon;
        Page = page;
    }

    public string Key { get; }
    public string Title { get; }
    public string Icon { get; }
    public object Page { get; }
}
