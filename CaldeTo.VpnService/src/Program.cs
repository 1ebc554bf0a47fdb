using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using CaldeTo.Core.Protect;
using CaldeTo.VpnService.Service;

namespace CaldeTo.VpnService;

/// <summary>
/// Sin argumentos lo arranca el SCM. Con <c>install</c> (lo lanza la app elevado) crea o actualiza el
/// servicio y lo arranca, o lo reinicia si ya estaba en marcha; el código de salida distinto de 0 se
/// le muestra al usuario.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "install")
        {
            try
            {
                Install();
                return 0;
            }
            catch (Exception e)
            {
                return (e as Win32Exception ?? e.InnerException as Win32Exception)?.NativeErrorCode ?? 1;
            }
        }
        ServiceBase.Run(new VpnWindowsService());
        return 0;
    }

    private static void Install()
    {
        var command = $"\"{Environment.ProcessPath}\"";
        var scm = OpenSCManager(null, null, SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE);
        if (scm == 0) throw new Win32Exception();
        try
        {
            var service = CreateService(scm, VpnPipe.ServiceName, VpnPipe.ServiceDisplayName, SERVICE_ALL_ACCESS,
                SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, command, null, 0, null, null, null);
            if (service == 0)
            {
                // Ya instalado (otra versión, otra carpeta): se apunta al ejecutable de ahora.
                if (Marshal.GetLastWin32Error() != ERROR_SERVICE_EXISTS) throw new Win32Exception();
                service = OpenService(scm, VpnPipe.ServiceName, SERVICE_ALL_ACCESS);
                if (service == 0 || !ChangeServiceConfig(service, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START,
                        SERVICE_ERROR_NORMAL, command, null, 0, null, null, null, VpnPipe.ServiceDisplayName))
                    throw new Win32Exception();
            }
            CloseServiceHandle(service);
        }
        finally
        {
            CloseServiceHandle(scm);
        }

        // Ya en marcha (colgado, o el de antes de una actualización): se para y se vuelve a arrancar.
        using var controller = new ServiceController(VpnPipe.ServiceName);
        if (controller.Status == ServiceControllerStatus.Running)
        {
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped);
        }
        if (controller.Status == ServiceControllerStatus.Stopped) controller.Start();
    }

    private const uint SC_MANAGER_CONNECT = 0x0001, SC_MANAGER_CREATE_SERVICE = 0x0002, SERVICE_ALL_ACCESS = 0xF01FF;
    private const uint SERVICE_WIN32_OWN_PROCESS = 0x10, SERVICE_AUTO_START = 2, SERVICE_ERROR_NORMAL = 1;
    private const int ERROR_SERVICE_EXISTS = 1073;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenService(nint scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateService(nint scm, string name, string display, uint access, uint type, uint start,
        uint error, string path, string? group, nint tag, string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig(nint service, uint type, uint start, uint error, string path,
        string? group, nint tag, string? dependencies, string? account, string? password, string display);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);
}
