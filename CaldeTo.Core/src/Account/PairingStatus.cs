namespace CaldeTo.Core.Account;

/// <summary>Where a pairing request stands on the panel ("pending", "linked", "consumed", "expired").</summary>
public enum PairingStatus { Pending, Linked, Consumed, Expired }
