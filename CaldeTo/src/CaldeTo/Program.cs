using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace CaldeTo;

/// <summary>
/// Punto de entrada de instancia única: una segunda ejecución redirige su
/// activación a la instancia ya abierta y termina.
/// </summary>
public static class Program
{
    public const string InstanceKey = "CaldeTo.Main";

    [STAThread]
    static int Main(string[] args)
    {
        // COM wrappers must be set up before any WinRT call, including the instance lookup below.
        WinRT.ComWrappersSupport.InitializeComWrappers();

        var instance = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!instance.IsCurrent)
        {
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // The redirect runs on a pool thread and is waited on, so this process exits only
            // after the activation has been handed over.
            Task.Run(() => instance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }

        Application.Start(_ =>
        {
            // Async continuations started in App return to the UI thread through this context.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App(args);
        });
        return 0;
    }
}
