/*
 * Opens the folder-choosing dialog and returns a task that yields the chosen path, or null. The
 * overload that takes titles builds a ChooseFolder request with no items and hands it to
 * DestinationPickerDialog. The overload that takes a request passes it through unchanged.
 * FileTransferActionText gives each action its localized dialog title, button label and busy text,
 * with a generic fallback for every other action. DestinationRequest carries the action, the items
 * and the optional subtitle, plus the title and button overrides that replace those texts.
 */
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;
using Microsoft.UI.Input;
using Windows.System;

namespace CaldeTo.Views.Files;

/// <summary>
/// Selector de carpeta de destino de una operación: abre el diálogo de carpetas
/// con la acción pedida o, para elegir una carpeta cualquiera, con un título y
/// un botón propios.
/// </summary>
public static class DestinationPicker
{
    public static Task<string?> PickAsync(XamlRoot root, string? title, string? actionTitle, string? startFolder = null, string? subtitle = null)
    {
        Task<string?>? task = null;
        PickPartial(root, title, actionTitle, startFolder, subtitle, ref task);
        // If the ref argument were left null, callers would still get a completed task with a null
        // result rather than a null task.
        return task ?? Task.FromResult<string?>(null);
    }

    static void PickPartial(XamlRoot root, string? title, string? actionTitle, string? startFolder, string? subtitle, ref Task<string?>? task)
    {
        // Null subtitle and null startFolder both become empty strings here. The request carries
        // an empty item list because nothing is being moved or copied.
        var request = new DestinationRequest(FileTransferAction.ChooseFolder, Array.Empty<DavItem>(), subtitle ?? "")
        {
            TitleOverride = title,
            ButtonOverride = actionTitle,
        };
        task = new DestinationPickerDialog(root, request, startFolder ?? "").PickAsync();
    }

    /// <summary>
    /// Unlike the other overload, start is passed on as given, even when it is null.
    /// </summary>
    public static Task<string?> PickAsync(XamlRoot root, DestinationRequest request, string? start)
        => new DestinationPickerDialog(root, request, start).PickAsync();
}

public static class FileTransferActionText
{
    public static string Title(this FileTransferAction a) => a switch
    {
        FileTransferAction.Move => Loc.T("Mover a…"),
        FileTransferAction.Copy => Loc.T("Copiar a…"),
        FileTransferAction.Upload => Loc.T("Subir a…"),
        _ => Loc.T("Elegir carpeta"),
    };
    public static string Button(this FileTransferAction a) => a switch
    {
        FileTransferAction.Move => Loc.T("Mover (botón del selector de destino)"),
        FileTransferAction.Copy => Loc.T("Copiar"),
        FileTransferAction.Upload => Loc.T("Subir aquí"),
        _ => Loc.T("Elegir"),
    };
    /// <summary>
    /// Any action other than these three has no busy text and gets an empty string.
    /// </summary>
    public static string BusyText(this FileTransferAction a) => a switch
    {
        FileTransferAction.Move => Loc.T("Moviendo…"),
        FileTransferAction.Copy => Loc.T("Copiando…"),
        FileTransferAction.Upload => Loc.T("Subiendo…"),
        _ => "",
    };
}

public sealed record DestinationRequest(FileTransferAction Action, IReadOnlyList<DavItem> Items, string? Subtitle = null)
{
    public string? TitleOverride { get; init; }
    public string? ButtonOverride { get; init; }
}
