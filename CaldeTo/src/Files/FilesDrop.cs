using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;

namespace CaldeTo.Views.Files;

/// <summary>Soltar desde el explorador local hacia esta área: rutas de los
/// elementos soltados. No se aceptan arrastres que salen de aquí.</summary>
public static class FilesDrop
{
    /// <summary>Sólo elementos de almacenamiento, y jamás un arrastre propio.</summary>
    public static bool Accepts(DataPackageView view)
    {
        // The custom property marks drags that start in this app, so dragging remote items onto a
        // crumb is refused.
        return view.Contains(StandardDataFormats.StorageItems) &&
               !view.Properties.ContainsKey("CaldeToDrag");
    }

    public static async Task<IReadOnlyList<string>> PathsAsync(DragEventArgs e)
    {
        if (!Accepts(e.DataView))
        {
            return Array.Empty<string>();
        }
        // The deferral keeps the drop operation open across the await; it is completed in finally
        // even on failure.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            return items
                .Select(i => i.Path)
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
        finally
        {
            deferral.Complete();
        }
    }
}
