namespace CaldeTo.Core.Account;

/// <summary>What the core needs of the VPN shield; see <see cref="Shield"/>.</summary>
public interface IShield
{
    bool IsOn { get; }
    /// <summary>The user turned the shield off on purpose.</summary>
    bool UserOff { get; }
    /// <summary>Brings the tunnel up for the cloud; true once it is up.</summary>
    Task<bool> EnsureUpForCloudAsync(TimeSpan? timeout = null);
    void Repair();
    Task SignOutAsync();
}
