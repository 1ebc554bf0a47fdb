using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldeTo.Core.Account;

/// <summary>
/// What the main window shows in its content area: one sidebar entry. Sync sources carry
/// their id.
/// </summary>
public readonly record struct SidebarItem(SidebarSection Section, Guid SourceId = default)
{
    public static SidebarItem Home      { get; } = new(SidebarSection.Home);
    public static SidebarItem Gallery   { get; } = new(SidebarSection.Gallery);
    /// <summary>The protected places of the local machine.</summary>
    public static SidebarItem Protect   { get; } = new(SidebarSection.Protect);
    /// <summary>The server's own albums.</summary>
    public static SidebarItem Albums    { get; } = new(SidebarSection.Albums);
    /// <summary>
    /// The server's own files — the surface <see cref="ThisPC"/> is the local half of.
    /// </summary>
    public static SidebarItem Files     { get; } = new(SidebarSection.Files);
    public static SidebarItem ThisPC    { get; } = new(SidebarSection.ThisPC);
    public static SidebarItem Transfers { get; } = new(SidebarSection.Transfers);
    /// <summary>
    /// Only sync sources carry an id; the fixed entries use Guid.Empty, so equality of two entries
    /// compares section and id.
    /// </summary>
    public static SidebarItem Source(Guid id) => new(SidebarSection.SyncSource, id);
}

/// <summary>
/// Which sidebar entry the main window shows. Shared so other windows can drive the main
/// window's content. Mirrors the CaldeTo macOS app's navigator state.
/// </summary>
public sealed partial class AppNavigator : ObservableObject
{
    public static AppNavigator Shared { get; } = new();

    [ObservableProperty] private SidebarItem _selection = InitialSelection();
    /// <summary>
    /// A sub-path inside the Files view to navigate to, consumed by the Files view. Clients
    /// without their own sub-navigation simply ignore it.
    /// </summary>
    [ObservableProperty] private string? _filesRequest;
    /// <summary>
    /// Toggles the Photos search field.
    /// </summary>
    [ObservableProperty] private bool _showSearch;

    /// <summary>Show Files scoped to a path inside the current source.</summary>
    public void OpenFiles(string relPath)
    {
        // Leading and trailing slashes are dropped, so "/a/b/" and "a/b" ask for the same path.
        FilesRequest = relPath.Trim('/');
        // The request is set before the selection so the Files view finds it when it appears.
        Selection = SidebarItem.Files;
    }

    private static SidebarItem InitialSelection() => SidebarItem.Home;
}
