/*
 * String codes a failed protocol reply carries to say which kind of failure happened, such as a
 * bad request, a config or driver fault, or network or authorization trouble.
 */
namespace CaldeTo.Core.Protect;

// String error codes carried on protocol error replies.
public static class VpnErrorCodes
{
    public const string BadRequest = "bad_request";
    public const string InvalidConfig = "invalid_config";
    public const string NoConfig = "no_config";
    public const string Endpoint = "endpoint";
    public const string Driver = "driver";
    public const string Network = "network";
    public const string Dns = "dns";
    public const string Unauthorized = "unauthorized";
    public const string Internal = "internal";
}
