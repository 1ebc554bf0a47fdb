/*
 * Draws a decorative, non-interactive hero made of stacked layers: pulsing rings, a spinning arc,
 * a tinted circle, a composition drop shadow, a gradient-filled shield and a centred glyph.
 * Callers drive it through Update, which recolours every brush and the shadow from one tint, swaps
 * the glyph and records the phase. The phase's storyboards start only while the control is loaded.
 * Loaded builds the shadow and reapplies the stored phase without animation, so an Update made
 * before attachment still takes effect. Unloaded stops both storyboards. When motion is disabled,
 * the rings are drawn as fixed steps and the arc does not spin.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Infrastructure;
using System.Numerics;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using WinUIColor = Windows.UI.Color;

namespace CaldeTo.Views.Protect;

/// <summary>El hero del escudo: anillos emitidos, arco de giro, relleno del escudo en gradiente vertical,
/// sombra teñida del color y glifo central.</summary>
internal sealed class ShieldHero : Grid
{
    /// <summary>
    /// Off hides both rings and arc, Busy shows only the spinning arc, and On shows only the
    /// pulsing rings.
    /// </summary>
    public enum Phase { Off, Busy, On }

    // Círculo interior (168×168) con su anillo (2 pt al 40 %).
    private const double CircleSize = 168;

    // El arco gira 360° en 1,1 s alrededor del círculo: trazo de 4 pt y radio de 92 pt; se rota el path entero
    // desde su centro.
    private const double ArcSize = 184;   // diámetro del arco
    /// <summary>
    /// The path box is ArcSize + ArcStroke = 188, so a 4 pt stroke centred on radius 92 reaches 94
    /// + 92 + 2 = 188 and fits without clipping.
    /// </summary>
    private const double ArcStroke = 4;

    // El escudo mide 86 × 102 pt.
    private const double ShieldWidth = 86;
    private const double ShieldHeight = 102;

    private readonly Path _arc;
    /// <summary>
    /// All tinted brushes and stops start transparent and only get colour from Update, so until
    /// then only the white glyph is visible.
    /// </summary>
    private readonly SolidColorBrush _arcBrush = new(Colors.Transparent);
    private readonly RotateTransform _arcRotation = new();
    private readonly SolidColorBrush _circleBrush = new(Colors.Transparent);
    private readonly Grid _rings = new() { IsHitTestVisible = false };
    private readonly SolidColorBrush _ringBrush = new(Colors.Transparent);
    /// <summary>
    /// Parallel arrays: index i addresses the same ring's transform and ellipse.
    /// </summary>
    private readonly ScaleTransform[] _ringScales = new ScaleTransform[3];
    private readonly Ellipse[] _ringShapes = new Ellipse[3];
    private readonly Path _shield;
    // Cuadrícula del tamaño del escudo que aloja la capa de la sombra.
    private readonly Grid _shadowHost = new() { Width = ShieldWidth, Height = ShieldHeight, IsHitTestVisible = false };

    private readonly GradientStop _bottom = new() { Offset = 1 };
    private readonly GradientStop _top = new() { Offset = 0 };
    private readonly ProtectGlyph _symbol;

    /// <summary>
    /// Null until SetupShadow succeeds; UpdateShadow does nothing while it is null.
    /// </summary>
    private DropShadow? _shadow;
    private Storyboard? _ringsStory;
    private Storyboard? _arcStory;
    /// <summary>
    /// Null means Update has never run; ApplyPhase treats that as Off, and the first Update always
    /// counts as a phase change.
    /// </summary>
    private Phase? _phase;
    private WinUIColor _tint = Colors.Gray;
    private bool _loaded;

    public ShieldHero()
    {
        Width = 270;
        Height = 250;
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        // Tres anillos del tamaño del círculo que se escalan 1 → 1,6 desde el centro.
        for (var i = 0; i < 3; i++)
        {
            // 84 is half of CircleSize, so each ring scales outward from its own centre.
            _ringScales[i] = new ScaleTransform { CenterX = 84, CenterY = 84 };
            _ringShapes[i] = new Ellipse { Width = CircleSize, Height = CircleSize, Stroke = _ringBrush, StrokeThickness = 2, RenderTransform = _ringScales[i] };
            _rings.Children.Add(_ringShapes[i]);
        }
        Children.Add(_rings);

        // Arco de radio 92 pt que arranca a las 3 en punto y recorre 108° en sentido horario.
        const double size = ArcSize + ArcStroke;
        const double radius = ArcSize / 2;
        const double cx = size / 2;
        // 0.6π is 108°. With y pointing down, the end point is about (94 − 28.4, 94 + 87.5) =
        // (65.6, 181.5), below and left of the start at (186, 94).
        const double end = Math.PI * 0.6;
        var figure = new PathFigure
        {
            StartPoint = new Windows.Foundation.Point(cx + radius, cx),
            IsClosed = false,
            IsFilled = false
        };
        figure.Segments.Add(new ArcSegment
        {
            Point = new Windows.Foundation.Point(cx + radius * Math.Cos(end), cx + radius * Math.Sin(end)),
            Size = new Windows.Foundation.Size(radius, radius),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = false
        });
        var arcGeometry = new PathGeometry();
        arcGeometry.Figures.Add(figure);
        // Rotating around (94, 94), the arc circle's centre, keeps the arc on its circle while it
        // spins.
        _arcRotation.CenterX = cx;
        _arcRotation.CenterY = cx;
        _arc = new Path
        {
            Data = arcGeometry,
            Width = size,
            Height = size,
            Stroke = _arcBrush,
            StrokeThickness = ArcStroke,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransform = _arcRotation,
            Visibility = Visibility.Collapsed
        };
        Children.Add(_arc);

        // Child order sets z-order: rings, arc, circle, shadow host, shield, glyph. The arc
        // (radius 92) stays visible outside the 84-radius circle drawn over it.
        Children.Add(new Ellipse { Width = CircleSize, Height = CircleSize, Fill = _circleBrush });

        // Cuadrícula de la sombra, bajo el relleno del escudo.
        Children.Add(_shadowHost);

        var gradient = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0.5, 0), EndPoint = new Windows.Foundation.Point(0.5, 1) };
        gradient.GradientStops.Add(_top);
        gradient.GradientStops.Add(_bottom);
        _shield = new Path
        {
            Data = ProtectSymbols.ShieldFillGeometry(),
            Width = ShieldWidth,
            Height = ShieldHeight,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
            Fill = gradient
        };
        Children.Add(_shield);

        _symbol = new ProtectGlyph(ProtectSymbol.PowerBold, 40, new SolidColorBrush(Colors.White));
        Children.Add(new Grid
        {
            RenderTransform = new TranslateTransform { Y = -4 },
            IsHitTestVisible = false,
            Children = { _symbol }
        });

        // Centring every layer in the 270×250 grid makes layers of different sizes share one
        // centre point.
        foreach (var child in Children)
        {
            if (child is FrameworkElement element)
            {
                element.HorizontalAlignment = HorizontalAlignment.Center;
                element.VerticalAlignment = VerticalAlignment.Center;
            }
        }

        // The shadow needs the element's composition visual, so it is set up here. The phase is
        // applied without animation so reattaching shows its final state at once.
        Loaded += (_, _) =>
        {
            _loaded = true;
            SetupShadow();
            ApplyPhase(animate: false);
        };
        Unloaded += (_, _) =>
        {
            _loaded = false;
            StopStories();
        };
    }

    public void Update(WinUIColor tint, ProtectSymbol symbol, Phase phase, bool animate)
    {
        // When animate is false, a duration of 0 is passed to every colour change.
        var seconds = animate ? 0.4 : 0;
        _tint = tint;
        ProtectAnim.Color(_ringBrush, ShieldAppearance.WithAlpha(tint, 0.4), seconds);
        ProtectAnim.Color(_arcBrush, tint, seconds);
        // The circle is fainter when Off (alpha 0.08) than in Busy or On (0.14).
        ProtectAnim.Color(_circleBrush, ShieldAppearance.WithAlpha(tint, phase == Phase.Off ? 0.08 : 0.14), seconds);
        ProtectAnim.Color(_top, tint, seconds);
        ProtectAnim.Color(_bottom, ShieldAppearance.WithAlpha(tint, 0.7), seconds);
        UpdateShadow(phase, animate);

        // Size is set on every call, outside the change check, so it always matches the requested
        // symbol.
        _symbol.Size = symbol switch
        {
            ProtectSymbol.CheckmarkBold => 58,
            ProtectSymbol.Ellipsis => 46,
            _ => 40
        };
        if (_symbol.Symbol != symbol)
        {
            _symbol.Symbol = symbol;
            if (animate)
            {
                ProtectAnim.Replace(_symbol);
            }
        }

        // Only a real phase change restarts storyboards, so repeated Updates with the same phase
        // do not reset the pulse. When the control is not loaded, the phase is stored for Loaded
        // to apply.
        if (_phase != phase)
        {
            _phase = phase;
            if (_loaded)
            {
                ApplyPhase(animate);
            }
        }
    }

    private void ApplyPhase(bool animate)
    {
        var phase = _phase ?? Phase.Off;
        var seconds = animate ? 0.3 : 0;
        // Stopping first ensures a phase switch never leaves the previous storyboard running; each
        // phase builds fresh ones.
        StopStories();
        if (phase == Phase.On)
        {
            ProtectAnim.Fade(_rings, 1, seconds);
            StartRings();
        }
        else
        {
            ProtectAnim.Fade(_rings, 0, seconds, collapse: true);
        }
        if (phase == Phase.Busy)
        {
            ProtectAnim.Fade(_arc, 1, seconds);
            StartArc();
        }
        else
        {
            ProtectAnim.Fade(_arc, 0, seconds, collapse: true);
        }
    }

    private void StartRings()
    {
        // A 0.9 s stagger is one third of the 2.7 s cycle, so rings start at 0, 0.9 and 1.8 s and
        // stay evenly spaced.
        var stagger = TimeSpan.FromSeconds(0.9);
        var motion = ProtectAnim.MotionEnabled;
        for (var i = 0; i < 3; i++)
        {
            // Without motion, the scales are 1.0, 1.2 and 1.4 and the opacities 0.6, 0.4 and 0.2,
            // giving three fixed concentric rings.
            var scale = motion ? 1.0 : 1.0 + 0.2 * i;   // sin movimiento: tres anillos escalonados
            _ringScales[i].ScaleX = _ringScales[i].ScaleY = scale;
            _ringShapes[i].Opacity = motion ? 0.9 : 0.6 - 0.2 * i;
        }
        if (!motion)
        {
            return;   // sin movimiento: anillos fijos
        }

        _ringsStory = new Storyboard();
        for (var i = 0; i < 3; i++)
        {
            var begin = TimeSpan.FromSeconds(stagger.TotalSeconds * i);
            foreach (var property in new[] { "ScaleX", "ScaleY" })
            {
                _ringsStory.Children.Add(Repeat(_ringScales[i], property, 1, 1.6, begin));
            }
            // opacidad 0,9 → 0 con la misma demora y la misma curva.
            _ringsStory.Children.Add(Repeat(_ringShapes[i], "Opacity", 0.9, 0.0, begin));
        }
        _ringsStory.Begin();

        // Each animation loops forever over 2.7 s with ease-out, so a ring grows quickly and then
        // slows as it fades.
        DoubleAnimation Repeat(DependencyObject target, string property, double from, double to, TimeSpan begin)
        {
            var animation = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = new Duration(TimeSpan.FromSeconds(2.7)),
                BeginTime = begin,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, property);
            return animation;
        }
    }

    private void StartArc()
    {
        // Without motion, the arc is still made visible by ApplyPhase but stays at its current
        // angle.
        if (!ProtectAnim.MotionEnabled)
        {
            return;
        }
        // One full turn every 1.1 s; From = 0 restarts the turn from the same angle each time.
        var spin = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = new Duration(TimeSpan.FromSeconds(1.1)),
            RepeatBehavior = RepeatBehavior.Forever
        };
        Storyboard.SetTarget(spin, _arcRotation);
        Storyboard.SetTargetProperty(spin, "Angle");
        _arcStory = new Storyboard();
        _arcStory.Children.Add(spin);
        _arcStory.Begin();
    }

    private void StopStories()
    {
        // Fields are cleared after stopping so a storyboard is never stopped twice or reused
        // across phases.
        _ringsStory?.Stop();
        _ringsStory = null;
        _arcStory?.Stop();
        _arcStory = null;
    }

    private void SetupShadow()
    {
        // Guards against building a second shadow layer when Loaded fires again after
        // reattachment.
        if (_shadow is not null)
        {
            return;
        }
        try
        {
            var visual = ElementCompositionPreview.GetElementVisual(this);
            var compositor = visual.Compositor;
            _shadow = compositor.CreateDropShadow();
            _shadow.BlurRadius = 36;
            _shadow.Offset = new Vector3(0, 8, 0);
            // The shield's alpha mask gives the shadow the shield's outline instead of its
            // rectangular box.
            _shadow.Mask = _shield.GetAlphaMask();
            // La sombra cuelga de una capa aparte con el tamaño del escudo, fijada a su cuadrícula.
            var shadowLayer = compositor.CreateSpriteVisual();
            shadowLayer.Size = new Vector2((float)ShieldWidth, (float)ShieldHeight);
            shadowLayer.Shadow = _shadow;
            // _shadowHost sits just below _shield in z-order, so the shadow draws under the shield
            // fill.
            ElementCompositionPreview.SetElementChildVisual(_shadowHost, shadowLayer);
            // An Update made before loading could not reach the shadow, so the stored tint and
            // phase are applied here.
            UpdateShadow(_phase ?? Phase.Off, animate: false);
        }
        catch (Exception ex)
        {
            // La sombra es decorativa: sin ella el escudo se sigue viendo.
            Log.Write("Protect", "sin sombra del escudo: " + ex.Message);
        }
    }

    private void UpdateShadow(Phase phase, bool animate)
    {
        if (_shadow is null)
        {
            return;
        }
        // Off gives a faint shadow (alpha 0.15); Busy and On give a stronger one (0.45), using the
        // tint saved by the last Update.
        var color = ShieldAppearance.WithAlpha(_tint, phase == Phase.Off ? 0.15 : 0.45);
        if (!animate || !ProtectAnim.MotionEnabled)
        {
            _shadow.Color = color;
            return;
        }
        var animation = _shadow.Compositor.CreateColorKeyFrameAnimation();
        // A single keyframe at 1 animates from the shadow's current colour to the target over 0.4
        // s.
        animation.InsertKeyFrame(1f, color);
        animation.Duration = TimeSpan.FromSeconds(0.4);
        _shadow.StartAnimation("Color", animation);
    }
}
