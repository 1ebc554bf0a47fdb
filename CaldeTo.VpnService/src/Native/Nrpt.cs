using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CaldeTo.VpnService.Native;

/// <summary>
/// La regla NRPT con la que todas las consultas DNS van a los servidores del túnel.
///
/// Se escribe en la clave local del cliente DNS
/// (HKLM\SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig\{id}).
/// Si ya hay otras reglas de directiva
/// (HKLM\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig), se escribe
/// también allí, porque entonces las reglas locales no se tienen en cuenta.
/// </summary>
internal static class Nrpt
{
    /// <summary>
    /// The fixed id lets Remove and IsPresent find the rule again after a restart.
    /// </summary>
    public const string RuleId = "{9C5E1B4A-6D2F-4E8B-A1C3-7F0D2B6E4A91}";

    private const string LocalBase = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig";
    private const string PolicyBase = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig";
    /// <summary>
    /// With this option, every query matched by Name goes to the servers in GenericDNSServers.
    /// </summary>
    private const int OverrideDns = 8;

    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_PAUSE_CONTINUE = 0x0040;
    private const uint SERVICE_CONTROL_PARAMCHANGE = 6;  // Dnscache vuelve a leer la regla
    private const uint RP_FORCE = 0x1;

    public static IReadOnlyDictionary<string, object> RuleValues(string servers) =>
        new Dictionary<string, object>
        {
            { "Version", 2 },
            { "Name", new[] { "." } },            // todo
            { "ConfigOptions", OverrideDns },      // usa los servidores de GenericDNSServers
            { "GenericDNSServers", servers },
            { "IPSECCARestriction", "" },
            { "Comment", "CaldeTo Protect" },
            { "DisplayName", "CaldeTo Protect" }
        };

    public static void Add(string servers)
    {
        // Checked before writing. Our own id is excluded, so a rule left by an earlier run does
        // not alone trigger the policy copy.
        var hadPolicyRules = HasOtherPolicyRules();
        Write(LocalBase, servers);
        if (hadPolicyRules) Write(PolicyBase, servers);  // ver la cabecera
        Refresh(hadPolicyRules);
    }

    public static void Remove()
    {
        // Must be read before deleting, because after Delete the key no longer exists.
        var hadPolicyRules = Exists(PolicyBase);
        // A bitwise | is used so that both locations are always deleted, even when the first
        // delete succeeds.
        var removed = Delete(LocalBase) | Delete(PolicyBase);
        // When nothing was removed, Dnscache is not disturbed.
        if (removed) Refresh(hadPolicyRules);
    }

    public static bool IsPresent => Exists(LocalBase) || Exists(PolicyBase);

    private static void Write(string basePath, string servers)
    {
        // Values are overwritten, so writing again with new servers updates the rule in place.
        using var key = Registry.LocalMachine.CreateSubKey($@"{basePath}\{RuleId}", writable: true)!;
        foreach (var (name, value) in RuleValues(servers))
        {
            switch (value)
            {
                // Only int, string[] and string are written. A value of any other type in
                // RuleValues would be silently skipped.
                case int number: key.SetValue(name, number, RegistryValueKind.DWord); break;
                case string[] list: key.SetValue(name, list, RegistryValueKind.MultiString); break;
                case string text: key.SetValue(name, text, RegistryValueKind.String); break;
            }
        }
    }

    private static bool Delete(string basePath)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(basePath, writable: true);
            using var rule = key?.OpenSubKey(RuleId);
            if (rule is null) return false;
            key!.DeleteSubKeyTree(RuleId, throwOnMissingSubKey: false);
            return true;
        }
        catch
        {
            // Any registry error counts as "nothing removed", so Remove never throws.
            return false;
        }
    }

    private static bool Exists(string basePath)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"{basePath}\{RuleId}");
        return key is not null;
    }

    private static bool HasOtherPolicyRules()
    {
        using var policy = Registry.LocalMachine.OpenSubKey(PolicyBase);
        return policy?.GetSubKeyNames().Any(name => !name.Equals(RuleId, StringComparison.OrdinalIgnoreCase)) ?? false;
    }

    /// <summary>
    /// Con reglas de directiva se fuerza el refresco de la directiva de equipo; después se
    /// manda ParamChange a Dnscache para que relea la configuración y se vacía la caché DNS.
    /// </summary>
    private static void Refresh(bool policy)
    {
        if (policy)
        {
            try
            {
                // Failure is ignored. The local rule and ParamChange below still apply.
                RefreshPolicyEx(machine: true, options: RP_FORCE);
            }
            catch
            {
            }
        }

        try
        {
            var manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (manager != IntPtr.Zero)
            {
                // Only pause/continue access is requested. ParamChange needs no more than that.
                var dnscache = OpenService(manager, "Dnscache", SERVICE_PAUSE_CONTINUE);
                if (dnscache != IntPtr.Zero)
                {
                    var status = new SERVICE_STATUS();
                    ControlService(dnscache, SERVICE_CONTROL_PARAMCHANGE, ref status);
                    CloseServiceHandle(dnscache);
                }
                CloseServiceHandle(manager);
            }
        }
        catch
        {
            // sin permiso sobre el gestor de servicios no hace falta: el cliente relee sus
            // claves al arrancar y la regla ya está escrita donde mira.
        }

        IpHelper.FlushDnsCache();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public uint dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
            dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenService(nint scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, uint control, ref SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool RefreshPolicyEx(bool machine, uint options);
}
