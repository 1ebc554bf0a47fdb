using System.Security.AccessControl;
using System.Security.Principal;

namespace CaldeTo.VpnService.Service;

/// <summary>
/// Lo que el servicio guarda entre arranques: la configuración WireGuard (<c>tunnel.conf</c>) y si el
/// usuario quiere el túnel arriba (<c>wanted-up</c>). Por defecto en ProgramData; con
/// <c>restrictAcl</c> la carpeta solo la leen SYSTEM y los administradores, porque guarda la clave privada.
/// </summary>
internal sealed class ConfigStore
{
    private readonly bool _restrictAcl;
    private readonly string _configPath;
    private readonly string _wantedPath;

    public ConfigStore(string? directory, bool restrictAcl)
    {
        DirectoryPath = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CaldeTo", "VpnService");
        _restrictAcl = restrictAcl;
        _configPath = Path.Combine(DirectoryPath, "tunnel.conf");
        _wantedPath = Path.Combine(DirectoryPath, "wanted-up");
    }

    public string DirectoryPath { get; }

    public void EnsureDirectory()
    {
        var info = Directory.CreateDirectory(DirectoryPath);
        if (!_restrictAcl || !OperatingSystem.IsWindows()) return;
        // Sin herencia: solo SYSTEM y administradores, control total.
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(security);
    }

    /// <summary>Se persiste en cada cambio.</summary>
    public bool WantedUp
    {
        get => File.Exists(_wantedPath) && File.ReadAllText(_wantedPath).Trim() == "1";
        set => Write(_wantedPath, value ? "1" : "0");
    }

    public bool HasConfig => File.Exists(_configPath);

    public string? LoadConfig() => HasConfig ? File.ReadAllText(_configPath) : null;

    public void SaveConfig(string text) => Write(_configPath, text);

    public void DeleteConfig() => File.Delete(_configPath);

    /// <summary>A un temporal y luego encima: un corte a medias no deja el archivo partido.</summary>
    private void Write(string path, string text)
    {
        Directory.CreateDirectory(DirectoryPath);
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }
}
