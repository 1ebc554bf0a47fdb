/*
 * Registers each of the four feature areas in a fixed order.
 */
namespace CaldeTo;

public static class Modules
{
    public static void RegisterAll()
    {
        Areas.SyncModule.Register();
        Areas.ProtectModule.Register();
        Areas.SearchModule.Register();
        Areas.ViewerModule.Register();
    }
}
