/*
 * Shows one gallery item over the app as a modal card: a dimmed backdrop, a header with a close
 * button, a middle-trimmed name, the date and an open button, and below them a black area that
 * holds a photo or a video player. Show loads the item and animates only when the card goes from
 * hidden to shown. Hide stops the current load, fades and scales the card out, and collapses it
 * when the animation ends. Each load gets its own cancellation token stored in _load, and Teardown
 * cancels it, so a late result for an earlier item sees its token cancelled and stops. The control
 * never closes or opens the viewer itself; it raises CloseRequested and OpenRequested for its
 * host.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Viewer;

namespace CaldeTo.Views.Gallery;

/// Vista rápida de un elemento de la galería: una tarjeta con cabecera y,
/// debajo, la imagen o el vídeo en `Uniform` dentro de la misma tarjeta.
public sealed class GalleryQuickLook : UserControl
{
    /// <summary>
    /// The item on screen. It is null before the first Show and after Hide, and TrimName does
    /// nothing while it is null.
    /// </summary>
    internal DavItem? Item { get; private set; }
    public bool IsOpen => _shown;
    public event Action? OpenRequested;
    public event Action? CloseRequested;

    /// <summary>
    /// The token source of the current load. LoadContent replaces it for each item and Teardown
    /// cancels it; the async loaders check their own token, not this field.
    /// </summary>
    private CancellationTokenSource? _load;
    /// <summary>
    /// The player for the current video. It is set only after LoadVideoAsync finishes without being
    /// cancelled, and Teardown releases it.
    /// </summary>
    private Windows.Media.Playback.MediaPlayer? _player;
    private bool _shown;

    private readonly Grid _root = new();
    private readonly Border _card = new();
    /// <summary>
    /// Starts at 0.97 so that the first open grows the card from slightly smaller to full size.
    /// Hide animates it back to 0.97.
    /// </summary>
    private readonly ScaleTransform _scale = new() { ScaleX = 0.97, ScaleY = 0.97 };
    private readonly TextBlock _name = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
    private readonly TextBlock _date = new() { FontSize = 12 };
    private readonly Grid _content = new() { Background = new SolidColorBrush(Colors.Black) };
    /// <summary>
    /// Kept as a field so TrimName can read the width left for the name between the two Auto
    /// columns.
    /// </summary>
    private readonly ColumnDefinition _nameColumn = new() { Width = new GridLength(1, GridUnitType.Star) };

    public GalleryQuickLook()
    {
        // Fondo velado de toda la app: clic en cualquier sitio cierra.
        var backdrop = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Fill = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0x59, 0, 0, 0)),
        };
        // Marking the tap handled stops it from bubbling further up. Closing is left to the host.
        backdrop.Tapped += (_, e) => { e.Handled = true; CloseRequested?.Invoke(); };
        _root.Children.Add(backdrop);

        _card.MaxWidth = 1100;
        _card.MaxHeight = 820;
        _card.Margin = new Thickness(36);
        _card.CornerRadius = new CornerRadius(12);
        _card.BorderThickness = new Thickness(1);
        _card.RenderTransformOrigin = new Point(0.5, 0.5);
        _card.RenderTransform = _scale;

        var column = new Grid();
        column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A one-pixel row for the divider. The star row below it gives the media all the height
        // that remains.
        column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
        column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        column.Children.Add(BuildHeader());

        var divider = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Fill = ViewerUi.Res("DividerStrokeColorDefaultBrush"),
        };
        Grid.SetRow(divider, 1);
        column.Children.Add(divider);

        Grid.SetRow(_content, 2);
        column.Children.Add(_content);
        _card.Child = column;
        _root.Children.Add(_card);

        Content = _root;
        // Los colores de la tarjeta siguen al tema.
        Loaded += (_, _) => ApplyTheme();
        // Show also calls ApplyTheme before the card becomes visible, so the colours are right
        // even if Loaded fired earlier.
        ActualThemeChanged += (_, _) => ApplyTheme();
    }

    private void ApplyTheme()
    {
        var dark = ActualTheme == ElementTheme.Dark;
        _card.Background = ViewerUi.CardMaterial(dark);
        _card.BorderBrush = new SolidColorBrush(dark
            ? global::Windows.UI.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)
            : global::Windows.UI.Color.FromArgb(0x1F, 0, 0, 0));
        _date.Foreground = ViewerUi.Res("TextFillColorSecondaryBrush");
    }

    /// `close` y `Abrir` quedan anclados a los extremos y el título ocupa el
    /// ancho que quede en medio, recortado con `ViewerUi.MiddleTrim`.
    private Grid BuildHeader()
    {
        var row = new Grid
        {
            Padding = new Thickness(12, 8, 12, 8),
            ColumnSpacing = 10,
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(_nameColumn);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var close = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new FontIcon { Glyph = "\uE711", FontSize = 9, FontWeight = FontWeights.Bold },
        };
        // El fondo de `close` también sigue al tema.
        void ApplyClose()
        {
            var dark = ActualTheme == ElementTheme.Dark;
            close.Background = new SolidColorBrush(dark
                ? global::Windows.UI.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)
                : global::Windows.UI.Color.FromArgb(0x14, 0, 0, 0));
        }
        ApplyClose();
        // The close button's brush is local to BuildHeader, so it needs its own theme
        // subscription.
        ActualThemeChanged += (_, _) => ApplyClose();
        ToolTipService.SetToolTip(close, Loc.T("Cerrar (Espacio)"));
        close.Click += (_, _) => CloseRequested?.Invoke();
        row.Children.Add(close);

        var textColumn = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        textColumn.Children.Add(_name);
        textColumn.Children.Add(_date);
        Grid.SetColumn(textColumn, 1);
        row.Children.Add(textColumn);
        // Each resize of the text column trims the name again for the new width.
        textColumn.SizeChanged += (_, _) => TrimName();

        var open = new Button
        {
            Content = Loc.T("Abrir"),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(12, 3, 12, 4),
            MinHeight = 0,
        };
        ToolTipService.SetToolTip(open, Loc.T("Abrir en el visor (Entrar)"));
        open.Click += (_, _) => OpenRequested?.Invoke();
        Grid.SetColumn(open, 2);
        row.Children.Add(open);
        return row;
    }

    /// Lo que no cabe del título se recorta en el medio (`…`), según el ancho
    /// que deja su columna; el nombre entero queda en la ayuda emergente.
    private void TrimName()
    {
        if (Item is null) return;
        _name.Text = ViewerUi.MiddleTrim(Item.Name, _nameColumn.ActualWidth, _name.FontSize, _name.FontWeight);
        ToolTipService.SetToolTip(_name, Item.Name);
    }

    public void Show(DavItem item, WebDavClient? client)
    {
        // If the same item is already open, nothing reloads. A different item while the card is
        // open reloads its content but skips the open animation.
        if (Item?.Id == item.Id && _shown) return;
        Item = item;
        // The header is filled before the content loads, so name and date update at once while the
        // media is still loading.
        _date.Text = MediaViewerFormat.Full(item.Modified);
        TrimName();
        LoadContent(item, client);

        if (!_shown)
        {
            _shown = true;
            ApplyTheme();
            Visibility = Visibility.Visible;
            Animate(show: true);
        }
    }

    public void Hide()
    {
        // Calling Hide more than once is harmless; only the first call does the work.
        if (!_shown) return;
        _shown = false;
        // Teardown runs before the fade, so the video stops and pending loads are cancelled at
        // once, and the content area is empty while the card fades out.
        Teardown();
        Animate(show: false);
        // Clearing Item after teardown makes any later SizeChanged leave the name alone.
        Item = null;
    }

    private void Teardown()
    {
        _load?.Cancel();
        _load = null;
        VideoPlayback.Release(_player);
        _player = null;
        _content.Children.Clear();
    }

    /// El cambio de elemento con la tarjeta abierta no re-anima: sólo la
    /// apertura y el cierre.
    private void Animate(bool show)
    {
        var duration = new Duration(TimeSpan.FromSeconds(0.15));
        var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var storyboard = new Storyboard();

        foreach (var property in new[] { "ScaleX", "ScaleY" })
        {
            var animation = new DoubleAnimation { To = show ? 1.0 : 0.97, Duration = duration, EasingFunction = easing };
            Storyboard.SetTarget(animation, _scale);
            Storyboard.SetTargetProperty(animation, property);
            storyboard.Children.Add(animation);
        }

        var fade = new DoubleAnimation { To = show ? 1.0 : 0.0, Duration = duration, EasingFunction = easing };
        Storyboard.SetTarget(fade, this);
        Storyboard.SetTargetProperty(fade, "Opacity");
        storyboard.Children.Add(fade);

        if (show)
        {
            // Resetting to 0 makes the fade-in start from transparent, whatever opacity the last
            // close animation left behind.
            Opacity = 0;
        }
        else
        {
            storyboard.Completed += (_, _) =>
            {
                // The check matters when Show is called during the 0.15 s fade-out. Without it,
                // the older storyboard would collapse the card that was just reopened.
                if (!_shown) Visibility = Visibility.Collapsed;
            };
        }
        storyboard.Begin();
    }

    private void LoadContent(DavItem item, WebDavClient? client)
    {
        // Teardown comes first: it cancels the previous item's load, releases its player and
        // empties the content before the new image or spinner is added.
        Teardown();
        var load = new CancellationTokenSource();
        _load = load;
        if (item.IsVideo)
        {
            // The task is not awaited; its token is the only link back to this control.
            _ = LoadVideoAsync(item, client, load.Token);
        }
        else
        {
            _ = LoadPhotoAsync(item, client, load.Token);
        }
    }

    private static ProgressRing Spinner(double size) => new()
    {
        IsActive = true,
        Width = size,
        Height = size,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = new SolidColorBrush(Colors.White),
    };

    /// Usa la vista previa en caché si la hay; si no, la miniatura en memoria
    /// con un velo desenfocado mientras se pide la vista previa grande. Sin
    /// `client` sólo queda lo que haya en caché y el spinner.
    private async Task LoadPhotoAsync(DavItem item, WebDavClient? client, CancellationToken ct)
    {
        var image = new Image { Stretch = Stretch.Uniform };
        _content.Children.Add(image);

        // A cached viewer preview is final: no spinner, no blur and no server request.
        var viewer = ThumbnailService.Shared.CachedViewerPreview(item.RelPath);
        if (viewer is not null)
        {
            image.Source = viewer.Image as ImageSource;
            return;
        }

        // If no in-memory thumbnail exists, the code falls through to a large spinner on black.
        var thumb = ThumbnailService.Shared.CachedInMemory(item.RelPath, 256, true);
        ProgressRing spinner;
        if (thumb is not null)
        {
            image.Source = thumb.Image as ImageSource;
            // Spinner pequeño sobre la miniatura mientras llegan el velo
            // borroso y la vista previa.
            spinner = Spinner(16);
            _content.Children.Add(spinner);
            // The blurred layer can be built only with a client. Without one, the thumbnail stays
            // as it is.
            var blur = client is not null
                ? await ThumbBlur.CreateAsync(client, item.RelPath, 28, ct)
                : null;
            // The blur replaces the thumbnail only while this load is current. After cancellation,
            // Teardown has already removed this image.
            if (!ct.IsCancellationRequested && blur is not null)
            {
                image.Source = blur;
            }
        }
        else
        {
            spinner = Spinner(32);
            _content.Children.Add(spinner);   // no hay vista previa ni miniatura todavía
        }

        // Without a client, the cached thumbnail or the spinner alone stays on screen.
        if (client is null) return;   // sin cliente: nada que pedir al servidor
        var previewImage = await ThumbnailService.Shared.ViewerPreviewAsync(client, item.RelPath, ct);

        // A cancelled load must not touch _content, which may already hold the next item's
        // controls.
        if (ct.IsCancellationRequested) return;
        var forReal = previewImage?.Image as ImageSource;
        if (forReal is not null)
        {
            image.Source = forReal;
            _content.Children.Remove(spinner);
        }
        else if (thumb is null)
        {
            _content.Children.Remove(spinner);
            _content.Children.Add(new StackPanel
            {
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new FontIcon
                    {
                        Glyph = "\uE7BA",
                        FontSize = 22,
                        Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF)),
                    },
                    new TextBlock
                    {
                        Text = Loc.T("No se pudo abrir la foto"),
                        FontSize = 13,
                        Foreground = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF)),
                    },
                },
            });
        }
    }

    /// Spinner mientras se prepara el reproductor; cuando está listo lo
    /// sustituye un `MediaPlayerElement` con los controles de transporte.
    private async Task LoadVideoAsync(DavItem item, WebDavClient? client, CancellationToken ct)
    {
        var spinner = Spinner(32);
        _content.Children.Add(spinner);
        // Without a client, no player can be created, so the spinner is all that shows.
        if (client is null) return;
        var player = await VideoPlayback.CreateAsync(client, item, ct);
        // When no player is returned, the spinner stays and there is nothing to release.
        if (player is null) return;
        // A player created after cancellation belongs to no one, so it is released here instead of
        // being stored in _player.
        if (ct.IsCancellationRequested)
        {
            VideoPlayback.Release(player);
            return;
        }
        _player = player;
        var element = new MediaPlayerElement
        {
            AreTransportControlsEnabled = true,
            Stretch = Stretch.Uniform,
        };
        // Zoom is hidden; the video stays in Uniform inside the card.
        element.TransportControls.IsZoomButtonVisible = false;
        VideoPlayback.HideWindowButtons(element.TransportControls);
        element.SetMediaPlayer(player);
        // The spinner is swapped for the element only after the player is attached, so the area is
        // never empty while the video opens.
        _content.Children.Remove(spinner);
        _content.Children.Add(element);
    }
}
