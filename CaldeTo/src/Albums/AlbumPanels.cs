/*
 * Builds the Albums view's reusable pieces: a row for an album kind, a bottom toast that slides in
 * and fades out, a square cover that loads thumbnails lazily and cross-fades, and a helper that
 * clips any element to rounded corners. The cover keeps a path and size, shows any thumbnail
 * already in memory at once, then starts an async load when it is Loaded (small thumbnail, then
 * large). That load is cancelled when the cover is unloaded or when Set changes the path or size.
 * The toast stamps each Show with a generation number, so only the latest message hides it. Both
 * the cover and RoundedClip clip through a composition rounded-rectangle geometry whose size
 * follows the element.
 */
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Account;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;
using CaldeTo.Shell;
using Color = Windows.UI.Color;

namespace CaldeTo.Views.Albums;

/// <summary>Fila de un tipo de álbum (icono con degradado, título, recuento).</summary>
internal sealed class AlbumTypeRow : Grid
{
    /// <summary>
    /// Kept as a field so the pointer handlers can swap its brush for the hover state.
    /// </summary>
    private readonly Border _background;

    public AlbumTypeRow(AlbumsHomeData.Entry entry, bool dark)
    {
        // The tone comes from the kind's tint and the dark flag, and is used only for the icon
        // chip's gradient.
        var tone = AlbumsPalette.Resolve(entry.Kind.Tint, dark);

        _background = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = Ui.CardBrush,
            BorderBrush = Ui.CardStrokeBrush,
            BorderThickness = new Thickness(1),
        };
        Children.Add(_background);

        // Four columns: the icon chip, the title taking all spare width, the count, and the
        // chevron.
        var row = new Grid { Padding = new Thickness(14, 12, 14, 12), ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var chip = new Grid { Width = 34, Height = 34 };
        chip.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(9),
            Background = AlbumsPalette.Gradient(tone, 1),
        });
        chip.Children.Add(StackedAlbumCard.Center(AlbumIcons.Create(entry.Kind.Icon, 17, new SolidColorBrush(Colors.White))));
        row.Children.Add(chip);

        var title = Ui.Text(entry.Kind.Title, 14, Microsoft.UI.Text.FontWeights.Medium, Ui.Primary);
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        row.Children.Add(title);

        var count = Ui.Text(AlbumFormat.Count(entry.Count), 14, null, Ui.Secondary);
        count.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(count, 2);
        row.Children.Add(count);

        var chevron = Ui.Glyph("\uE76C", size: 11, foreground: Ui.Tertiary, weight: Microsoft.UI.Text.FontWeights.SemiBold);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 3);
        row.Children.Add(chevron);

        Children.Add(row);

        // The hover colour reads ActualTheme when the pointer enters, not the constructor's dark
        // flag, so it follows theme changes made after the row is built; leaving the row restores
        // the card brush.
        PointerEntered += (_, _) => _background.Background = AlbumsPalette.Solid(
            ActualTheme == ElementTheme.Dark ? Colors.White : Colors.Black, 0.09);
        PointerExited += (_, _) => _background.Background = Ui.CardBrush;
    }
}

/// <summary>
/// Notificación flotante de la vista de Álbumes (aparece abajo y se desvanece). Rinde por encima del
/// resto del contenido con la misma superficie claro-oscuro que se usa en toda la app.
/// </summary>
internal sealed class AlbumToast : Grid
{
    private readonly TextBlock _text;
    /// <summary>
    /// Incremented by every Show; each delayed hide captures its own value and compares it against
    /// this field.
    /// </summary>
    private int _generation;

    public AlbumToast()
    {
        _text = Ui.Text("", 13, Microsoft.UI.Text.FontWeights.Medium, maxLines: 2);

        var pill = new Border
        {
            Child = _text,
            Padding = new Thickness(16, 9, 16, 9),
            CornerRadius = new CornerRadius(18),
            Background = AlbumsPalette.Resource("AcrylicInAppFillColorDefaultBrush"),
            BorderBrush = AlbumsPalette.Resource("SurfaceStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };

        Children.Add(new ShadowBox(pill, 18, 0.12, offsetY: 6, radius: 2));

        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        // Disabled hit testing lets taps pass through the toast to the content underneath.
        IsHitTestVisible = false;
        Opacity = 0;
        // The toast rests hidden 40 px below its final spot; the two transitions animate both
        // showing and hiding over 0.25 s.
        Translation = new Vector3(0f, 40f, 0f);
        OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.25) };
        TranslationTransition = new Vector3Transition { Duration = TimeSpan.FromSeconds(0.25) };
        _text.MaxWidth = 520;
    }

    /// <summary>Margen inferior con el que la notificación se apoya.</summary>
    public double BottomInset
    {
        set => Margin = new Thickness(0, 0, 0, value);
    }

    public void Show(string message)
    {
        // Example: Show("A") takes generation 1 and Show("B") takes 2 shortly after; when A's
        // callback runs it sees 1 != 2 and returns, so B is hidden only by its own callback.
        var generation = ++_generation;
        _text.Text = message;
        Opacity = 1;
        Translation = new Vector3(0f, 0f, 0f);

        UiDelay.After(DispatcherQueue, 2.5, () =>
        {
            if (generation != _generation) return;
            Opacity = 0;
            Translation = new Vector3(0f, 40f, 0f);
        });
    }
}

/// <summary>Miniatura cuadrada de un álbum con cambio suave de portada y recorte redondeado.</summary>
internal sealed class AlbumCoverImage : Grid
{
    private readonly Border _placeholder = new();
    private readonly FontIcon _videoIcon = Ui.Glyph("\uE714", size: 16, foreground: Ui.Secondary);
    private readonly Image _back = new() { Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
    private readonly Image _front = new() { Stretch = Stretch.UniformToFill, IsHitTestVisible = false };

    /// <summary>
    /// Non-null while a load is running; Start refuses to begin a second load while it is set, and
    /// Cancel clears it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string? _path;
    private bool _isVideo;
    private Color? _tint;
    private int _side = 512;
    /// <summary>
    /// The source currently in _front; null means nothing is shown yet, which shows the video glyph
    /// and makes Start fetch the small thumbnail first.
    /// </summary>
    private ImageSource? _shown;
    private double _corner;
    private CompositionRoundedRectangleGeometry? _clip;

    public AlbumCoverImage()
    {
        // Child order sets the z-order: placeholder at the bottom, then the video glyph, _back,
        // and _front on top, so a loaded image hides the glyph.
        Children.Add(_placeholder);
        _videoIcon.HorizontalAlignment = HorizontalAlignment.Center;
        _videoIcon.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(_videoIcon);
        Children.Add(_back);
        Children.Add(_front);

        // Carga perezosa: nada se pide hasta estar en pantalla; al salir, se cancela.
        Loaded += (_, _) => Start();
        // The check is deferred so that an element loaded again before the queued callback runs
        // keeps its load instead of cancelling it.
        Unloaded += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            if (!IsLoaded) Cancel();
        });

        ActualThemeChanged += (_, _) => PaintPlaceholder();
        SizeChanged += (_, _) => UpdateClip();
    }

    public AlbumCoverImage(string path, bool isVideo, int side = 512, Color? tint = null) : this()
    {
        Set(path, isVideo, side, tint);
    }

    public CornerRadius CornerRadius
    {
        // Only TopLeft is stored, so the getter returns a uniform radius and the clip uses that
        // one value for all four corners.
        get => new(_corner);
        set
        {
            _corner = value.TopLeft;
            _placeholder.CornerRadius = value;
            UpdateClip();
        }
    }

    public string? Path => _path;

    // Equivalente a clipsToBounds de UIKit: recorta imagen y placeholder a las esquinas redondeadas.
    private void UpdateClip()
    {
        // No clip is created until a positive radius exists; once created it is kept and updated,
        // even if the radius returns to 0.
        if (_corner <= 0 && _clip is null) return;

        if (_clip is null)
        {
            var visual = ElementCompositionPreview.GetElementVisual(this);
            _clip = visual.Compositor.CreateRoundedRectangleGeometry();
            visual.Clip = visual.Compositor.CreateGeometricClip(_clip);
        }

        _clip.CornerRadius = new Vector2((float)_corner);
        _clip.Size = new Vector2((float)ActualWidth, (float)ActualHeight);
    }

    /// <summary>
    /// Asigna la portada. Reutilizable con reciclaje: solo recarga si cambia la ruta o el nivel de
    /// detalle. Lo ya decodificado aparece al instante, sin parpadeos.
    /// </summary>
    public void Set(string path, bool isVideo, int side = 512, Color? tint = null)
    {
        // Only path and side decide whether to reload; isVideo and tint are always applied and the
        // placeholder repainted.
        bool unchanged = path == _path && side == _side;

        _isVideo = isVideo;
        _tint = tint;
        PaintPlaceholder();

        if (unchanged) return;

        _path = path;
        _side = side;

        // The old load is cancelled first, and the in-memory candidate is shown at once or
        // cleared, so the previous cover never stays visible.
        Cancel();
        _shown = Cached(path, side);
        _back.Source = null;
        // Front goes back to fully opaque with no transition, so a half-finished fade from the
        // previous cover cannot linger.
        _front.OpacityTransition = null;
        _front.Opacity = 1;
        _front.Source = _shown;
        UpdateWaiting();

        // If the cover is not in the tree yet, the Loaded handler starts the load later.
        if (IsLoaded) Start();
    }

    private void PaintPlaceholder()
    {
        bool dark = ActualTheme == ElementTheme.Dark;
        // A tint gives a gradient placeholder at 0.35; otherwise a faint white or black wash at
        // 0.0825 suited to the theme.
        _placeholder.Background = _tint is { } tone
            ? AlbumsPalette.Gradient(tone, 0.35)
            : AlbumsPalette.Solid(dark ? Colors.White : Colors.Black, 0.0825);
        UpdateWaiting();
    }

    private void UpdateWaiting() => _videoIcon.Visibility =
        _isVideo && _shown is null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Candidata instantánea: la miniatura grande si ya está en RAM, o la pequeña.</summary>
    private static ImageSource? Cached(string path, int side)
    {
        var thumbs = ThumbnailService.Shared;
        // Example: side 512 first tries the 512 large entry; on a miss it falls back to the 256
        // small entry. With side 256 only the small entry is tried.
        if (side > 256)
        {
            if (thumbs.CachedInMemory(path, side, false) is { } big) return big.Image as ImageSource;
        }

        return thumbs.CachedInMemory(path, 256, true)?.Image as ImageSource;
    }

    private void Cancel()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async void Start()
    {
        string? path = _path;
        // A running load (_cts set) or a missing path ends here.
        if (path is null || _cts is not null) return;

        WebDavClient? client = AccountSession.Shared?.Client;
        // Without a session client nothing is fetched and the placeholder stays.
        if (client is null) return;

        var cts = new CancellationTokenSource();
        _cts = cts;
        // Side is captured so that, after the await, it can be compared with the current _side.
        int side = _side;

        var thumbs = ThumbnailService.Shared;
        bool wantsBig = side > 256;

        try
        {
            // A large thumbnail already in memory is shown without animation and both fetches are
            // skipped.
            if (wantsBig && thumbs.CachedInMemory(path, side, false) is { Image: ImageSource big })
            {
                Show(big, animated: false);
                return;
            }

            // 1) La pequeña cacheada, para que la grilla pinte sin esperar (sin animar).
            if (_shown is null)
            {
                var cached = await thumbs.ThumbnailAsync(client, path, 256, true, cts.Token);
                // Set or Cancel may run during the await, so the token and the current path are
                // checked before anything is shown.
                if (cts.IsCancellationRequested || path != _path) return;
                if (_shown is null && cached?.Image is ImageSource small) Show(small, animated: false);
            }

            if (!wantsBig || cts.IsCancellationRequested) return;

            // 2) La grande (descarga/extrae e inserta al generarse), con cambio fundido.
            var loaded = await thumbs.ThumbnailAsync(client, path, side, false, cts.Token);
            // Side is checked too, because Set may keep the path but ask for a different detail
            // level.
            if (cts.IsCancellationRequested || path != _path || side != _side) return;

            if (loaded?.Image is ImageSource next) Show(next, animated: true);
        }
        catch (Exception ex)
        {
            // Any exception from the loads is logged instead of escaping this async void method.
            Core.Infrastructure.Log.Write("Albums", $"portada: {ex.Message}");
        }
    }

    // Cambio fundido: la imagen anterior queda debajo y la nueva se desvanece encima (cross-fade).
    private void Show(ImageSource source, bool animated)
    {
        // Same instance means nothing changes, which avoids a pointless re-fade.
        if (ReferenceEquals(source, _shown)) return;

        // A cross-fade happens only when an image is already shown and animations are enabled; a
        // first image always appears instantly.
        if (animated && _shown is not null && Ui.AnimationsEnabled)
        {
            _back.Source = _shown;
            _front.OpacityTransition = null;   // opacidad instantánea al recargar
            _front.Opacity = 0;
            _front.Source = source;
            _shown = source;

            // The fade is queued so that the zero opacity is applied before it starts, then it
            // rises to 1 over 0.25.
            DispatcherQueue.TryEnqueue(() => Ui.FadeTo(_front, 1, 0.25));
        }
        else
        {
            _front.OpacityTransition = null;
            _front.Source = source;
            _front.Opacity = 1;
            _back.Source = null;
            _shown = source;
        }

        UpdateWaiting();
    }
}

/// <summary>
/// Recorte redondeado de los elementos internos de las portadas. <c>CornerRadius</c> no recorta el
/// contenido del elemento (equivalente a <c>clipsToBounds = NO</c> en UIKit): el clip se hace con un
/// <see cref="CompositionRoundedRectangleGeometry"/> que sigue al tamaño del elemento.
/// </summary>
internal static class RoundedClip
{
    public static void Apply(FrameworkElement element, double radius)
    {
        // The geometry is captured by the local sync function, which keeps its size equal to the
        // element's; the handler is not detached here.
        var visual = ElementCompositionPreview.GetElementVisual(element);
        var compositor = visual.Compositor;
        var geometry = compositor.CreateRoundedRectangleGeometry();
        geometry.CornerRadius = new Vector2((float)radius);
        visual.Clip = compositor.CreateGeometricClip(geometry);

        void sync(object _, SizeChangedEventArgs __) =>
            geometry.Size = new Vector2((float)element.ActualWidth, (float)element.ActualHeight);

        element.SizeChanged += sync;
        // The first call sizes the clip immediately; sync ignores its arguments, so the null event
        // args are never read.
        sync(element, null!);
    }
}
