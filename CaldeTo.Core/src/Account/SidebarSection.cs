namespace CaldeTo.Core.Account;

/// <summary>The kinds of sidebar entry; see <see cref="SidebarItem"/>.</summary>
public enum SidebarSection { Home, Gallery, Protect, Albums, Files, ThisPC, Transfers, SyncSource }
