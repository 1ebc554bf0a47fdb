using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Localization;
using CaldeTo.Core.PhotoEdit;

namespace CaldeTo.Views.Viewer.Editor;

/// <summary>
/// One <see cref="SliderRow"/>'s dimensions — everything that differs between a bipolar slider and
/// a unipolar one.
/// </summary>
internal sealed class SliderSpec(
    string key,
    string title,
    double min,
    double max,
    double step,
    Func<PhotoAdjustments, double> get,
    Func<PhotoAdjustments, double, PhotoAdjustments> set,
    Brush? track = null,
    bool ev = false,
    bool degrees = false)
{
    /// <summary>Stable identifier of the adjustment.</summary>
    public string Key { get; } = key;
    public string Title { get; } = title;
    public double Min { get; } = min;
    public double Max { get; } = max;
    public double Step { get; } = step;
    public Func<PhotoAdjustments, double> Get { get; } = get;
    public Func<PhotoAdjustments, double, PhotoAdjustments> Set { get; } = set;
    public Brush? Track { get; } = track;
    public bool Ev { get; } = ev;
    public bool Degrees { get; } = degrees;

    public string Format(double v)
    {
        // "0" exactly — never "+0"/"-0": a stray sign in front of zero is noise, not information.
        if (Math.Abs(v) < Step / 2) return Ev ? "0,00" : "0";
        var sign = v > 0 ? "+" : "−";
        var c = Loc.Culture;
        return Ev ? sign + Math.Abs(v).ToString("0.00", c)
            : Degrees ? sign + Math.Abs(v).ToString("0.0", c) + "°"
            : sign + Math.Abs(Math.Round(v)).ToString("0", c);
    }
}

/// <summary>
/// A single adjustment row: caption with the live value on the right, then the slider. The slider's
/// range and the value text just follow the spec.
/// Double-click resets to neutral.
/// </summary>
internal sealed class SliderRow : StackPanel
{
    private readonly SliderSpec _spec;
    private readonly Slider _slider;
    private readonly Border? _track;
    private readonly TextBlock _value = new() { FontSize = 12, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF)) };

    public SliderRow(SliderSpec spec, EditorPanel panel)
    {
        _spec = spec;
        Spacing = 0;

        var header = new Grid { Margin = new Thickness(0, 4, 0, 0), Background = new SolidColorBrush(Colors.Transparent) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = spec.Title, FontSize = 13 });
        Grid.SetColumn(_value, 1);
        header.Children.Add(_value);
        // Handled stops the double-tap from bubbling further, and the slider does the same for its
        // own double-tap.
        header.DoubleTapped += (_, e) => { e.Handled = true; panel.OnSliderReset(spec); };
        ToolTipService.SetToolTip(header, Loc.T("Doble clic para restablecer"));
        Children.Add(header);

        _slider = new Slider { Minimum = spec.Min, Maximum = spec.Max, StepFrequency = spec.Step,
            SmallChange = spec.Step, LargeChange = (spec.Max - spec.Min) / 20, IsThumbToolTipEnabled = false,
            Margin = new Thickness(0, -6, 0, -4) };
        AutomationProperties.SetName(_slider, spec.Title);
        _slider.ValueChanged += (_, e) => { _value.Text = spec.Format(e.NewValue); panel.OnSliderChanged(spec, e.NewValue); };
        // Registered with handledEventsToo, because the stock slider marks pointer events handled
        // and a plain handler would miss the commit.
        _slider.AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => panel.OnSliderCommitted()), true);
        // Capture loss also commits, so a drag that ends without a release still settles the edit.
        _slider.AddHandler(PointerCaptureLostEvent, new PointerEventHandler((_, _) => panel.OnSliderCommitted()), true);
        _slider.DoubleTapped += (_, e) => { e.Handled = true; panel.OnSliderReset(spec); };

        if (spec.Track is { } brush)
        {
            // Behind the native track: the spec's own brush. Recolouring the native
            // fill resources instead would need a full custom template — this keeps the stock slider.
            var stack = new Grid();
            // The 10-pixel side margins roughly line the border up under the native track inside
            // the thumb's reach.
            _track = new Border { Height = 3, CornerRadius = new CornerRadius(1.5), Background = brush,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0), Opacity = 0.9 };
            stack.Children.Add(_track);
            // The native fill is made transparent so only the spec's brush shows through beneath
            // the stock track.
            PaintTrack(new SolidColorBrush(Colors.Transparent));
            stack.Children.Add(_slider);
            Children.Add(stack);
        }
        else
        {
            // Bipolar sliders get one neutral tint along the whole track, so neither side reads as "filled".
            if (spec.Min < 0) PaintTrack(new SolidColorBrush(Windows.UI.Color.FromArgb(0x47, 0xFF, 0xFF, 0xFF)));
            Children.Add(_slider);
        }
    }

    /// <summary>Replaces the brush drawn behind the track, if this row has one.</summary>
    public void SetTrack(Brush brush) { if (_track is not null) _track.Background = brush; }

    private void PaintTrack(Brush brush)
    {
        // Every state of both fills is replaced, or hover and press would bring the default accent
        // back.
        foreach (var key in new[] { "SliderTrackFill", "SliderTrackFillPointerOver", "SliderTrackFillPressed",
            "SliderTrackValueFill", "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed" })
            _slider.Resources[key] = brush;
    }

    public void Show(PhotoAdjustments a)
    {
        var v = _spec.Get(a);
        // The tolerance stops a write-back of the same value from raising ValueChanged, which
        // would call OnSliderChanged again for a value the panel already holds.
        if (Math.Abs(_slider.Value - v) > 1e-9) _slider.Value = v;
        _value.Text = _spec.Format(v);
    }
}

/// <summary>
/// The histogram, drawn in pure Microsoft.UI.Xaml.Shapes — no Win2D, no extra NuGet: three
/// Polygons in additive colours (red/green/blue, the overlaps show up yellow/cyan/magenta exactly as
/// a photographer expects).
///
/// <para>The amplitude is the square root of each count, normalised against the square root of the peak —
/// compressing the dynamic range by hand. Without it the spike of a bright image's sky flattens to nothing and the
/// whole tonal distribution reads as empty below it.</para>
/// </summary>
internal sealed class HistogramView : Grid
{
    private int[]? _r, _g, _b;
    private readonly Polygon[] _channels = new Polygon[3];

    public HistogramView()
    {
        Height = 84;
        CornerRadius = new CornerRadius(8);
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
        // Additive colours at partial alpha so the three curves keep their separate identity where
        // they overlap instead of collapsing into a flat mud wherever all three live.
        Windows.UI.Color[] tints =
        [
            Windows.UI.Color.FromArgb(0x99, 0xFF, 0x45, 0x45),
            Windows.UI.Color.FromArgb(0x99, 0x45, 0xE0, 0x6A),
            Windows.UI.Color.FromArgb(0x99, 0x45, 0x8C, 0xFF),
        ];
        for (var i = 0; i < 3; i++)
        {
            _channels[i] = new Polygon { Fill = new SolidColorBrush(tints[i]), IsHitTestVisible = false };
            Children.Add(_channels[i]);
        }
        SizeChanged += (_, _) => Draw();
    }

    /// <summary>
    /// Each array is indexed 0..255 by Draw, so each must hold at least 256 counts.
    /// </summary>
    public void Update(int[] r, int[] g, int[] b)
    {
        _r = r; _g = g; _b = b;
        Draw();
    }

    private void Draw()
    {
        // Nothing to draw until all three channels exist and layout has given a width; SizeChanged
        // calls back here once it does.
        if (_r is null || _g is null || _b is null || ActualWidth <= 0) return;
        var w = ActualWidth;
        // The 4 pixels held back keep the tallest bin from touching the top edge; points use h + 4
        // as the baseline.
        var h = ActualHeight - 4;
        // Starting at 1 keeps the divisor non-zero when every counted bin is empty, so an
        // all-black image draws flat instead of NaN.
        var peak = 1.0;
        foreach (var ch in new[] { _r, _g, _b })
            for (var i = 1; i < 255; i++) // drop the black/white clip spikes or they would flatten the body
                peak = Math.Max(peak, ch[i]);
        peak = Math.Sqrt(peak);
        int[][] all = [_r, _g, _b];
        for (var c = 0; c < 3; c++)
        {
            // The shape opens and closes on the baseline so each channel fills down to the bottom
            // rather than drawing a bare line.
            PointCollection pts = [new Windows.Foundation.Point(0, h + 4)];
            for (var i = 0; i < 256; i++)
            {
                // Amplitude is sqrt(count)/sqrt(peak), clamped to 1 so the skipped end bins can
                // overshoot the top without leaving the view. Example: count 2500 against a peak
                // of 10000 gives 50/100, half height.
                var y = h + 4 - Math.Min(1.0, Math.Sqrt(all[c][i]) / peak) * h;
                // Bin 0 sits at x = 0 and bin 255 at x = w, so 256 bins span the full width.
                pts.Add(new Windows.Foundation.Point(i / 255.0 * w, y));
            }
            pts.Add(new Windows.Foundation.Point(w, h + 4));
            _channels[c].Points = pts;
        }
    }
}
