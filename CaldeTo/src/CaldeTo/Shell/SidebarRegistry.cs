using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace CaldeTo.Shell;

/// <summary>One sync location with a live status line.</summary>
public sealed partial class SidebarSource : ObservableObject
{
    /// <summary>
    /// Identifies the location independently of Title, which can change.
    /// </summary>
    public required Guid Id { get; init; }
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _glyph = "\uE8B7";
    [ObservableProperty] private string? _status;

    /// <summary>Folder-specific context entries.</summary>
    public List<(string Header, Action Run)> ContextActions { get; } = new();
}

/// <summary>
/// The one shared list of sync destinations shown in the sidebar.
/// </summary>
public sealed partial class SidebarRegistry : ObservableObject
{
    /// <summary>
    /// Single instance shared by every sidebar view, so all of them show the same list.
    /// </summary>
    public static SidebarRegistry Shared { get; } = new();

    /// <summary>
    /// ObservableCollection raises change events that a bound sidebar follows; it is not
    /// thread-safe, so changes belong on the UI thread.
    /// </summary>
    public ObservableCollection<SidebarSource> SyncSources { get; } = new();

    /// <summary>Handler for folders dropped on This PC.</summary>
    public Action<IReadOnlyList<string>>? DropFoldersOnThisPC { get; set; }

    /// <summary>
    /// Defaults to the machine name until something sets another title.
    /// </summary>
    [ObservableProperty] private string _thisPCTitle = Environment.MachineName;
    [ObservableProperty] private string? _thisPCStatus;

    // Data protection chip, pulsing while it actively syncs.
    [ObservableProperty] private string _protectGlyph = "\uEA18";
    [ObservableProperty] private Brush? _protectBrush;
    [ObservableProperty] private string? _protectTooltip;
    /// <summary>
    /// True while protection is actively syncing; the view pulses the chip.
    /// </summary>
    [ObservableProperty] private bool _protectPulsing;
}
