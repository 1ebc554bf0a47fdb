using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;

namespace CaldeTo.Views.Settings;

/// <summary>
/// Panes register their configuration sections per settings tab; each section is built into a
/// finished `UIElement` on demand, and <see cref="For"/> returns a tab's sections sorted by Order.
/// </summary>
public static class SettingsRegistry
{
    public sealed record Section(string Tab, int Order, Func<UIElement> Build);

    /// <summary>
    /// This is a shared process-wide list with no locking, and registering twice adds duplicates.
    /// </summary>
    private static readonly List<Section> Sections = [];

    public static void Register(string tab, int order, Func<UIElement> build) =>
        Sections.Add(new Section(tab, order, build));

    public static IEnumerable<Section> For(string tab) =>
        Sections.Where(s => s.Tab == tab).OrderBy(s => s.Order);

    /// Column order within each settings tab: placement is this number, not where
    /// the code happens to sit.
    public static class Order
    {
        public const int GeneralLanguage = 0;
        public const int GeneralStartup = 10;
        public const int UploadsUploads = 0;
        public const int UploadsThisPC = 10;
        public const int SearchContent = 0;
        public const int AccountAccount = 0;
        public const int AccountStorage = 10;
        public const int AdvancedThumbnails = 0;
        /// <summary>
        /// The gap leaves room for sections added later to sort before this one.
        /// </summary>
        public const int AdvancedDebug = 90;
    }
}
