#nullable enable

using Microsoft.UI.Xaml;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Net;
using CaldeTo.Core.WebDav;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;

namespace CaldeTo.Views.Gallery;

// Arrastrar ficheros de la rejilla.
//
// Se usa la variante diferida del reparto: CreateStreamedFileAsync deja al receptor pedir el
// fichero cuando lo necesite (StreamedFileDataRequestedHandler) y el servidor se consulta en
// ESE momento, no al empezar el arrastre.
internal static class GalleryDragOut
{
    // Como mucho tres descargas a la vez; las demás esperan aquí sin tener ninguna abierta.
    private static readonly SemaphoreSlim Gate = new(3);

    /// <summary>
    /// This is async void because it handles an event. Every failure is caught here and ends in
    /// Cancel, so nothing escapes.
    /// </summary>
    public static async void Fill(DragStartingEventArgs e, IReadOnlyList<DavItem> items, WebDavClient client)
    {
        e.AllowedOperations = DataPackageOperation.Copy;
        e.Data.RequestedOperation = DataPackageOperation.Copy;

        // Hay que cerrar el deferral también cuando esto falla — si no, el arrastre se quedaría
        // sin responder.
        var deferral = e.GetDeferral();
        try
        {
            var listed = new List<IStorageItem>(items.Count);

            // Las carpetas se omiten: sólo se arrastran archivos.
            foreach (var item in items.Where(i => !i.IsFolder))
            {
                // Each callback gets its own item.
                var captured = item;
                var file = await StorageFile.CreateStreamedFileAsync(
                    string.IsNullOrEmpty(captured.Name) ? "CaldeTo" : captured.Name,
                    req => { _ = ProvideAsync(req, captured, client); },
                    null);
                listed.Add(file);
            }

            // A selection made only of folders leaves nothing to drag, so the drag is cancelled.
            if (listed.Count == 0)
            {
                e.Cancel = true;
                return;
            }
            e.Data.SetStorageItems(listed, true);
        }
        catch (Exception ex)
        {
            Log.Write("Galería", $"no se pudo preparar el arrastre: {ex.Message}");
            e.Cancel = true;
        }
        finally
        {
            deferral.Complete();
        }
    }

    private static async Task ProvideAsync(StreamedFileDataRequest request, DavItem item, WebDavClient client)
    {
        // Waiting on the gate comes first, so queued requests hold no connection or tunnel wait.
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await NextcloudTunnel.WaitIfNeededAsync().ConfigureAwait(false);
            using var req = new HttpRequestMessage(HttpMethod.Get, client.FileUrl(item.RelPath));
            // ResponseHeadersRead streams the body to the target instead of buffering the whole
            // file in memory.
            using var resp = await Http.SendAsync(client.HttpClient, req, null, CancellationToken.None,
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) throw WebDavException.Http((int)resp.StatusCode);
            await using (var source = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (var output = request.AsStreamForWrite())
            {
                // El plazo es de inactividad, no de descarga entera.
                await Http.CopyWithInactivityAsync(source, output, null, null, CancellationToken.None).ConfigureAwait(false);
                await output.FlushAsync().ConfigureAwait(false);
            }
            request.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("Galería", $"arrastre de {item.Name} fallido: {ex.Message}");
            // An error while closing is ignored so that the gate is still released below.
            try { request.FailAndClose(StreamedFileFailureMode.Failed); } catch { }
        }
        finally
        {
            // The release runs on every path; otherwise three failed transfers would block all
            // later drags.
            Gate.Release();
        }
    }
}
