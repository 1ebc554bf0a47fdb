/*
 * Shows a carousel of memories, one banner per memory. Each banner has the cover image with a slow
 * zoom, gradient shading and three lines of text. A new banner is stacked over the previous one on
 * a rounded stage, the two cross-fade, and the old banner is then removed. Arrows, dots and a
 * one-shot 7-second timer all change _page and then call Show and Restart, so every step, manual
 * or automatic, starts a fresh countdown. Hovering reveals the arrows and pauses auto-advance, and
 * clicking the stage hands the current memory to the open callback.
 */
using System.Linq;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Localization;
using CaldeTo.Shell;

namespace CaldeTo.Views.Albums;

/// <summary>
/// Carrusel de recuerdos: cada uno muestra su original (foto o vídeo) en plano, sin recorte. El banner anterior se desvanece
/// por detrás.
/// </summary>
internal sealed class MemoriesHero : Grid
{
    /// <summary>
    /// Holds the visible banner, and during a cross-fade holds both the outgoing and the incoming
    /// one.
    /// </summary>
    private readonly Grid _stage = new();
    private readonly StackPanel _dots = new() { Orientation = Orientation.Horizontal, Spacing = 7 };
    private readonly IReadOnlyList<AlbumMemory> _memories;
    private readonly Action<AlbumMemory> _onOpen;
    private readonly Button _button;
    private readonly FrameworkElement _left, _right;
    /// <summary>
    /// The most recently added banner, which Show treats as the one to fade out on the next change.
    /// </summary>
    private Grid? _banner;
    /// <summary>
    /// Index of the current memory, kept in range by the modulo in Go and by the clamp in Current.
    /// </summary>
    private int _page;
    private bool _hovering;
    private DispatcherQueueTimer? _timer;
    /// <summary>
    /// Last applied height, compared against 360 to pick the title size and to detect threshold
    /// crossings.
    /// </summary>
    private double _height;

    public MemoriesHero(IReadOnlyList<AlbumMemory> memories, double height, Action<AlbumMemory> onOpen)
    {
        _memories = memories;
        _onOpen = onOpen;
        _height = height;
        Height = height;
        RoundedClip.Apply(_stage, 26);
        _button = new Button { Style = Ui.PlainButton, Content = _stage, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        _button.Click += (_, _) => _onOpen(Current);
        // The shadowed button goes in first so the arrows and dot capsule added later render above
        // it in this Grid.
        Children.Add(new ShadowBox(_button, 26, radius: 16, offsetY: 8));
        CardEffects.Attach(this, 1.005);

        _left = Arrow("\uE76B", -1, HorizontalAlignment.Left);
        _right = Arrow("\uE76C", 1, HorizontalAlignment.Right);
        Children.Add(_left);
        Children.Add(_right);

        // The dot capsule is only added for two or more memories, matching the early return in
        // RebuildDots.
        if (memories.Count > 1)
        {
            // Cápsula tras los puntos, sobre vídeos claros igual que sobre los oscuros.
            Children.Add(new Border
            {
                Child = _dots,
                Padding = new Thickness(10, 7, 10, 7),
                CornerRadius = new CornerRadius(10),
                Background = AlbumsPalette.Solid(Colors.Black, 0.18),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 16),
            });
        }

        // Both handlers call Restart: on enter it stops the timer and returns because _hovering is
        // set, and on exit it starts a new 7-second countdown.
        PointerEntered += (_, _) => { _hovering = true; Arrows(); Restart(); };
        PointerExited += (_, _) => { _hovering = false; Arrows(); Restart(); };
        // Restart refuses to run until IsLoaded, so the timer can only start from here or later
        // events, not from the constructor.
        Loaded += (_, _) => Restart();
        Unloaded += (_, _) => _timer?.Stop();
        // With no previous banner, this simply adds the first banner without animation and builds
        // the dots.
        Show(false);
    }

    /// <summary>Recuerdos que muestra, para buscar los nuevos entre refresco y refresco.</summary>
    public IEnumerable<string> MemoryIds => _memories.Select(m => m.Id + "|" + m.CoverPath);

    /// <summary>
    /// The clamp keeps the index inside the list, e.g. with 3 memories a page of 5 reads index 2.
    /// </summary>
    private AlbumMemory Current => _memories[Math.Min(_page, _memories.Count - 1)];

    /// <summary>Altura elástica: la cifra del titular crece de verdad al ensancharse la ventana.</summary>
    public double HeroHeight
    {
        set
        {
            // Changes under half a pixel are ignored to avoid needless layout work.
            if (Math.Abs(value - _height) < 0.5) return;
            // True only when the height crosses 360, e.g. 350 to 380 gives true, but 380 to 400
            // gives false.
            var heavy = value > 360 != _height > 360;
            _height = value;
            Height = value;
            // The banner is rebuilt because Banner reads _height once to choose a 48 or 38 title
            // size.
            if (heavy) Show(false); // cruza el umbral de tamaño de la plantilla
        }
    }

    // Las flechas siguen aparición y ocultación
    private FrameworkElement Arrow(string glyph, int step, HorizontalAlignment side)
    {
        var arrow = new Button
        {
            Width = 40,
            Height = 40,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(0),
            Background = DarkGlass(),
            Content = Ui.Glyph(glyph, 15, new SolidColorBrush(Colors.White), FontWeights.Bold),
            HorizontalAlignment = side,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 0, 18, 0),
            Opacity = 0,
            Visibility = _memories.Count > 1 ? Visibility.Visible : Visibility.Collapsed,
            RequestedTheme = ElementTheme.Dark, // glifo blanco también sobre el tinte claro del cristal
        };
        ToolTipService.SetToolTip(arrow, Loc.T(step < 0 ? "Anterior" : "Siguiente"));
        // step is -1 for the left arrow and 1 for the right, passed straight to Go.
        arrow.Click += (_, _) => Go(step);
        return arrow;
    }

    /// <summary>Cristal oscuro translúcido real.</summary>
    internal static Brush DarkGlass() => new AcrylicBrush
    {
        TintColor = Colors.Black,
        TintOpacity = 0.15,
        TintLuminosityOpacity = 0.25,
        FallbackColor = AlbumsPalette.Black(0.4),
    };

    private void Arrows()
    {
        Ui.FadeTo(_left, _hovering ? 1 : 0, 0.18);
        Ui.FadeTo(_right, _hovering ? 1 : 0, 0.18);
    }

    private void Go(int step)
    {
        if (_memories.Count < 2) return;
        // Adding Count before the modulo lets a backward step wrap, e.g. page 0, step -1, 4
        // memories gives (0-1+4)%4 = 3.
        _page = (_page + step + _memories.Count) % _memories.Count;
        Show(true);
        Restart();
    }

    private void Restart()
    {
        // Stopping first means every call cancels any pending advance, even when the checks below
        // then return.
        _timer?.Stop();
        if (_memories.Count < 2 || _hovering || !IsLoaded) return;
        // The timer is created once and reused across restarts.
        _timer ??= DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(7);
        // A one-shot timer is enough because OnTick calls Go, which calls Restart and arms the
        // next tick.
        _timer.IsRepeating = false;
        // Removing before adding keeps exactly one OnTick subscription however many times Restart
        // runs.
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private void OnTick(DispatcherQueueTimer sender, object args) => Go(1);

    /// <summary>
    /// Aparición y salida totalmente superpuestas: el banner nuevo entra por encima mientras el anterior
    /// se desvanece, y este se retira cuando ya no se ve.
    /// </summary>
    private void Show(bool animated)
    {
        var memory = Current;
        ToolTipService.SetToolTip(_button, memory.Title);

        var banner = Banner(memory);
        var old = _banner;
        _banner = banner;
        // Added last, so it sits above the old banner in the stage's stacking order.
        _stage.Children.Add(banner);

        // The cross-fade needs a previous banner and enabled animations, otherwise the swap is
        // instant.
        if (animated && old != null && Ui.AnimationsEnabled)
        {
            banner.Opacity = 0; // el de abajo sigue a la vista hasta que la nueva imagen esté pintada
            banner.Scale = new Vector3(1.03f, 1.03f, 1);
            // The scale pivot is set to the stage centre so the 1.03 to 1 settle shrinks evenly,
            // and it is reset on each size change.
            void Center() => banner.CenterPoint = new Vector3((float)_stage.ActualWidth / 2f, (float)_stage.ActualHeight / 2f, 0);
            void Settle()
            {
                banner.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.6) };
                banner.ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromSeconds(0.6) };
                banner.Opacity = 1;
                banner.Scale = Vector3.One;
                Ui.FadeTo(old, 0, 0.6);
            }
            Center();
            banner.SizeChanged += (_, _) => Center();
            // Deferring Settle lets the banner enter the tree at opacity 0 and scale 1.03 first,
            // so assigning the transitions and final values animates them over 0.6 s while the old
            // banner fades in parallel.
            DispatcherQueue.TryEnqueue(Settle);
            // Se retira tras su desvanecido, no un instante después: ya no se ve, y así nunca aparece dos veces.
            UiDelay.After(DispatcherQueue, 0.65, () => _stage.Children.Remove(old));
        }
        else if (old != null) _stage.Children.Remove(old);

        // Dots are rebuilt on every Show so the highlighted one follows _page.
        RebuildDots();
    }

    private void RebuildDots()
    {
        _dots.Children.Clear();
        if (_memories.Count < 2) return;
        for (var i = 0; i < _memories.Count; i++)
        {
            // Copies the loop variable so each click handler keeps its own index.
            var index = i;
            var dot = new Border
            {
                Height = 7,
                Width = i == _page ? 22 : 7,
                CornerRadius = new CornerRadius(3.5),
                Background = AlbumsPalette.Solid(Colors.White, i == _page ? 1 : 0.45),
            };
            // The vertical padding and equal negative margin enlarge the click target by 4 on each
            // side without changing the row's layout.
            var button = new Button { Style = Ui.PlainButton, Content = dot, Padding = new Thickness(0, 4, 0, 4), Margin = new Thickness(0, -4, 0, -4) };
            button.Click += (_, _) =>
            {
                // Clicking the dot already shown does nothing, so no cross-fade of a banner onto
                // itself.
                if (_page == index) return;
                _page = index;
                Show(true);
                Restart();
            };
            _dots.Children.Add(button);
        }
    }

    private Grid Banner(AlbumMemory memory)
    {
        var grid = new Grid();
        var cover = new AlbumCoverImage(memory.CoverPath, memory.CoverIsVideo, 1600);
        grid.Children.Add(cover);
        // Starts the slow zoom on the cover only, leaving shading and text still.
        KenBurns(cover, memory);

        // Sombreado por arriba y por abajo, para que los rótulos se lean sobre la foto.
        grid.Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = AlbumsPalette.Vertical((0, AlbumsPalette.Black(0.25)),
                (0.3, Colors.Transparent), (0.45, Colors.Transparent), (1, AlbumsPalette.Black(0.75))),
        });
        // Sombra ancha y tenue por la izquierda: no tapa la foto, solo recoge la sombra de los rótulos.
        grid.Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0.5),
                EndPoint = new Windows.Foundation.Point(0.5, 0.5),
                GradientStops =
                {
                    new GradientStop { Color = AlbumsPalette.Black(0.35), Offset = 0 },
                    new GradientStop { Color = Colors.Transparent, Offset = 1 },
                },
            },
        });

        var text = new StackPanel
        {
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(36, 0, 36, 44),
            IsHitTestVisible = false,
        };
        // The kicker is upper-cased with the app's culture and widely tracked; CharacterSpacing is
        // in thousandths of an em.
        var kicker = Ui.Text(memory.Kicker.ToUpper(Loc.Culture), 13, FontWeights.ExtraBlack,
            AlbumsPalette.Solid(Colors.White, 0.85), 1);
        kicker.CharacterSpacing = 123;
        text.Children.Add(TextShadow.Wrap(kicker));
        var title = Ui.Text(memory.Title, _height > 360 ? 48 : 38, FontWeights.Bold,
            new SolidColorBrush(Colors.White), 2);
        title.FontFamily = Ui.Rounded;
        text.Children.Add(TextShadow.Wrap(title));
        text.Children.Add(TextShadow.Wrap(Ui.Text(memory.Subtitle, 17, FontWeights.Medium, AlbumsPalette.Solid(Colors.White, 0.9), 1)));
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>Encuadre de cámara lenta, sin corrimiento ni salto.</summary>
    private static void KenBurns(FrameworkElement image, AlbumMemory memory)
    {
        // With animations disabled the cover stays at its natural scale.
        if (!Ui.AnimationsEnabled) return;
        // Origen distinto según la portada, y siempre en un borde: así se nota el movimiento aun bajo el clip redondeado.
        var hash = 0;
        // The mask is applied after the addition, since & binds looser than +, keeping hash in
        // 0..65535; e.g. "ab" gives 97, then 97*31+98 = 3105.
        foreach (var c in memory.Id) hash = hash * 31 + c & 0xffff;
        (float X, float Y)[] anchors = { (0f, 0f), (1f, 0f), (0f, 1f), (1f, 1f), (0.5f, 0.5f) };
        // Five anchors (four corners and the centre); 3105 % 5 = 0 picks the top-left corner.
        var anchor = anchors[hash % anchors.Length];
        var visual = ElementCompositionPreview.GetElementVisual(image);
        var compositor = visual.Compositor;
        // CenterPoint is in pixels, so the fractional anchor is multiplied by the current size and
        // recomputed on resize.
        void Anchor() => visual.CenterPoint = new Vector3((float)image.ActualWidth * anchor.X, (float)image.ActualHeight * anchor.Y, 0);
        image.SizeChanged += (_, _) => Anchor();
        // The zoom starts on Loaded, once the size is known, scaling 1 to 1.12 over 12 s with an
        // ease-in-out curve and alternating back and forth forever.
        image.Loaded += (_, _) =>
        {
            Anchor();
            var curve = compositor.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0f), new Vector2(0.58f, 1f));
            var animation = compositor.CreateVector3KeyFrameAnimation();
            animation.InsertKeyFrame(0, Vector3.One, curve);
            animation.InsertKeyFrame(1, new Vector3(1.12f, 1.12f, 1), curve);
            animation.Duration = TimeSpan.FromSeconds(12);
            animation.IterationBehavior = AnimationIterationBehavior.Forever;
            animation.Direction = AnimationDirection.Alternate;
            visual.StartAnimation("Scale", animation);
        };
    }
}
