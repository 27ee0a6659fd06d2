/*
 * Holds the state of a single progress overlay as observable properties the UI can bind to. Show
 * opens the overlay and resets progress, Report changes only what it is given while the overlay is
 * open, and Hide closes it and restores the indeterminate defaults.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppBack.Services;

public sealed partial class OperationService : ObservableObject
{
    [ObservableProperty] private bool isVisible;
    [ObservableProperty] private string title = "";
    [ObservableProperty] private string subtitle = "";
    [ObservableProperty] private string detail = "";
    [ObservableProperty] private string icon = "\uE896";
    [ObservableProperty] private double progress;
    [ObservableProperty] private bool isIndeterminate = true;
    [ObservableProperty] private bool hasProgress;

    public void Show(string title, string subtitle, string detail, string icon = "\uE896", bool indeterminate = true)
    {
        Title = title;
        Subtitle = subtitle;
        Detail = detail;
        Icon = icon;
        Progress = 0;
        // A determinate start shows the bar at 0.
        HasProgress = !indeterminate;
        IsIndeterminate = indeterminate;
        IsVisible = true;
    }

    /// <summary>
    /// Blank or null arguments leave their fields unchanged, and calls made while hidden are
    /// ignored. Any percent switches to a determinate bar, clamped to 0–100, so 150 shows as 100.
    /// </summary>
    public void Report(string? title = null, string? subtitle = null, string? detail = null, double? percent = null, string? icon = null)
    {
        if (!IsVisible) return;
        if (!string.IsNullOrWhiteSpace(title)) Title = title;
        if (!string.IsNullOrWhiteSpace(subtitle)) Subtitle = subtitle;
        if (!string.IsNullOrWhiteSpace(detail)) Detail = detail;
        if (!string.IsNullOrWhiteSpace(icon)) Icon = icon;
        if (percent.HasValue)
        {
            Progress = Math.Clamp(percent.Value, 0, 100);
            HasProgress = true;
            IsIndeterminate = false;
        }
    }

    public void Hide()
    {
        IsVisible = false;
        IsIndeterminate = true;
        HasProgress = false;
        Progress = 0;
    }
}
