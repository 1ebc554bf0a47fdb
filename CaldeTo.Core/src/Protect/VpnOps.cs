/*
 * Operation names a client can send over the UI⇄service pipe, from the version handshake to
 * connecting, disconnecting, status, stats and subscriptions.
 */
namespace CaldeTo.Core.Protect;

// Operation names of the UI⇄service pipe.
public static class VpnOps
{
    public const string Hello = "hello";
    public const string Status = "status";
    public const string Stats = "stats";
    public const string Connect = "connect";
    public const string Disconnect = "disconnect";
    public const string Remove = "remove";
    public const string Subscribe = "subscribe";
}
