namespace CaldeTo.Core.Protect;

/// <summary>Estado vivo del túnel. Invalid (el inicial): no hay configuración o no se sabe nada del servicio.</summary>
public enum ShieldStatus { Invalid, Disconnected, Connecting, Connected, Reasserting, Disconnecting }

/// <summary>Resultado de <see cref="ProtectShield.CheckFilterAsync"/>.</summary>
public enum FilterCheck { Working, PartiallyWorking, NotWorking }

/// <summary>Si el servicio del túnel responde y, si no, por qué.</summary>
public enum VpnServiceAvailability { Unknown, Available, NotInstalled, Stopped, Unreachable }

/// <summary>Estado del servicio en el SCM.</summary>
public enum VpnServiceState { Unknown, NotInstalled, Stopped, StartPending, StopPending, Running }
