/*
 * Holds background indexing availability, running and paused flags plus done and total counts,
 * exposed through a static shared instance; the toolkit generates a change-notifying property for
 * each private field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldeTo.Core.Search;

/// <summary>Background indexing status for the page.</summary>
public sealed partial class ContentAnalysisStatus : ObservableObject
{
    public static ContentAnalysisStatus Shared { get; } = new();

    [ObservableProperty] private bool _isAvailable;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private int _done;
    [ObservableProperty] private int _total;
    [ObservableProperty] private int _revision;
}
