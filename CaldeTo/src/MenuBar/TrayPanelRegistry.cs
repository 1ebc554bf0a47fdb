using Microsoft.UI.Xaml;

namespace CaldeTo.Views.MenuBar;

/// <summary>
/// Registry of sections that can be appended below the main tray card.
/// Each section supplies a builder for its fully-built element and is
/// returned in Order order (lower = higher).
/// </summary>
public static class TrayPanelRegistry
{
    public sealed record Section(int Order, Func<UIElement> Build);

    /// <summary>
    /// Unsynchronized static list; registration and enumeration must happen on one thread.
    /// </summary>
    private static readonly List<Section> Sections = new();

    public static void Register(int order, Func<UIElement> build) =>
        Sections.Add(new Section(order, build));

    /// <summary>
    /// OrderBy is a stable sort, so sections with equal Order keep registration order; evaluation
    /// is deferred, so each enumeration reflects current registrations.
    /// </summary>
    public static IEnumerable<Section> All =>
        Sections.OrderBy(s => s.Order);
}
