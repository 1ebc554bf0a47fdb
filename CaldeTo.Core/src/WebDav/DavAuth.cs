namespace CaldeTo.Core.WebDav;

/// <summary>Server + account + app password.</summary>
public sealed record DavAuth(Uri Base, string User, string Pass);
