/*
 * Paints a non-interactive backdrop: a vertical gradient with three soft radial-gradient ellipses
 * drifting slowly back and forth. Each Luces entry gets one ellipse and translate transform, kept
 * in _shapes; Layout runs on load and on each resize, sizes and places them from the current size,
 * and rebuilds one shared storyboard. Glow scales their opacity, and unloading stops the drift.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.ViewManagement;

namespace CaldeTo.Views.Common;

public sealed class BrandBackground : Grid
{
    /// <summary>
    /// Diameter is a fraction of the larger side; X and Y are fractions of width and height, offset
    /// from the centre, drifting from the 0 values to the 1 values.
    /// </summary>
    private sealed record Light(
        Windows.UI.Color Color, double Diameter, double Opacity,
        double X0, double X1, double Y0, double Y1);

    private static readonly Light[] Luces =
    [
        new(Windows.UI.Color.FromArgb(255, 0x01, 0x7E, 0xFC),
            Diameter: 0.75, Opacity: 0.55,
            X0: -0.22, X1: -0.30, Y0: -0.36, Y1: -0.30),
        new(Windows.UI.Color.FromArgb(255, 0x4B, 0xE0, 0xE0),
            Diameter: 0.55, Opacity: 0.30,
            X0: 0.30, X1: 0.36, Y0: -0.20, Y1: -0.14),
        new(Windows.UI.Color.FromArgb(255, 0x16, 0xBB, 0xF3),
            Diameter: 0.70, Opacity: 0.32,
            X0: 0.22, X1: 0.12, Y0: 0.38, Y1: 0.44),
    ];

    private readonly List<(Ellipse Shape, TranslateTransform T, Light Light)> _shapes = [];
    private Storyboard? _drift;
    private double _glow = 1.0;

    public BrandBackground()
    {
        Background = new LinearGradientBrush
        {
            StartPoint = new(0.5, 0),
            EndPoint = new(0.5, 1),
            GradientStops =
            {
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 0x06, 0x0F, 0x47), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 0x03, 0x08, 0x28), Offset = 1 },
            },
        };
        IsHitTestVisible = false;

        foreach (var light in Luces)
        {
            var transform = new TranslateTransform();
            // The ellipse fades from the light's colour to the same RGB at zero alpha, so the hue
            // holds while the edge dissolves.
            var ellipse = new Ellipse
            {
                Fill = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop { Color = light.Color, Offset = 0 },
                        new GradientStop { Color = Windows.UI.Color.FromArgb(0, light.Color.R, light.Color.G, light.Color.B), Offset = 1 },
                    },
                },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = transform,
            };
            _shapes.Add((ellipse, transform, light));
            Children.Add(ellipse);
        }

        SizeChanged += (_, _) => Layout();
        Loaded += (_, _) => Layout();
        Unloaded += (_, _) => { _drift?.Stop(); _drift = null; };
        Clip = null;
    }

    public double Glow
    {
        get => _glow;
        set
        {
            // Example: Glow 0.5 gives the first light 0.55 × 0.5 = 0.275 opacity.
            _glow = value;
            foreach (var (shape, _, light) in _shapes)
                shape.Opacity = light.Opacity * value;
        }
    }

    private void Layout()
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        Clip = new RectangleGeometry { Rect = new(0, 0, w, h) };
        double maxDim = Math.Max(w, h);

        // The old storyboard is stopped first so two storyboards never drive the same transforms;
        // the targets scale with size, so each resize needs fresh ones.
        _drift?.Stop();
        // With system animations off, no storyboard is made and the lights rest at their X0, Y0
        // offsets.
        bool animate = new UISettings().AnimationsEnabled;
        _drift = animate ? new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true } : null;

        foreach (var (shape, t, light) in _shapes)
        {
            // Example: a 1000×600 control gives maxDim 1000, so the first light is 750 px wide,
            // starts at (−220, −216) and drifts to (−300, −180).
            shape.Width = shape.Height = maxDim * light.Diameter;
            // The negative margin widens the layout slot past the grid on every side so the
            // explicit size fits around the centre; the Clip trims what shows.
            shape.Margin = new Thickness(-maxDim);
            shape.Opacity = light.Opacity * _glow;

            t.X = light.X0 * w;
            t.Y = light.Y0 * h;

            if (_drift is not null)
            {
                _drift.Children.Add(Drift(t, nameof(TranslateTransform.X), light.X0 * w, light.X1 * w));
                _drift.Children.Add(Drift(t, nameof(TranslateTransform.Y), light.Y0 * h, light.Y1 * h));
            }
        }

        _drift?.Begin();
    }

    /// <summary>
    /// Each animation runs 14 s each way, since the storyboard auto-reverses forever.
    /// </summary>
    private static DoubleAnimation Drift(TranslateTransform target, string property, double from, double to)
    {
        var a = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = TimeSpan.FromSeconds(14),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            EnableDependentAnimation = true,
        };
        Storyboard.SetTarget(a, target);
        Storyboard.SetTargetProperty(a, property);
        return a;
    }
}
