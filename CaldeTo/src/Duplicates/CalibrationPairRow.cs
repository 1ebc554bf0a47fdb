using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Search;
using CaldeTo.Views.Search;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;

namespace CaldeTo.Views.Duplicates;

// ═══════════════════════════════════════════════════════════════════════════
//  CalibrationPairRow — one scored pair in the debug view
// ═══════════════════════════════════════════════════════════════════════════

/// <summary>
/// One scored pair in the calibration view: both thumbnails, the measured
/// distance, what the pair has in common, and a verdict badge.
/// </summary>
internal sealed class CalibrationPairRow : Grid
{
    /// <summary>
    /// The scored pair this row shows; kept public so a click handler can open the comparison for
    /// it.
    /// </summary>
    public ContentIndexStore.DupPair Pair { get; }
    private readonly Border _verdict;
    private readonly TextBlock _verdictText;
    private readonly FontIcon _chevron;

    /// <summary>
    /// Four columns: thumbnail A, thumbnail B, the star-sized measurements column that takes the
    /// spare width, and the chevron.
    /// </summary>
    public CalibrationPairRow(ContentIndexStore.DupPair pair)
    {
        Pair = pair;
        Padding = new Thickness(16, 8, 16, 8);
        ColumnSpacing = 10;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var a = Thumb(pair.A);
        var b = Thumb(pair.B);
        // Thumbnail A stays in column 0 by default, so only B needs a column set.
        Grid.SetColumn(b, 1);

        // ── Measurements column ────────────────────────────────────
        _verdict = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 2, 7, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _verdictText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Colors.White),
        };
        _verdict.Child = _verdictText;

        // The first chip always states how many of the 8×8 hash bits differ; the other two are
        // added only when the pair shares aspect ratio or colours.
        var chips = new List<string> { Loc.F("8×8: %lld bits distintos", pair.Hamming) };
        if (pair.SameAspect)
        {
            chips.Add(Loc.T("misma proporción"));
        }
        if (DuplicateDetector.SameColors(pair))
        {
            chips.Add(Loc.T("mismos colores"));
        }
        var middle = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                SearchUi.Tabular(new TextBlock
                {
                    Text = SearchUi.Number(pair.Distance, 3),
                    FontSize = 17,
                    FontWeight = FontWeights.SemiBold,
                }),
                new TextBlock
                {
                    Text = string.Join(" · ", chips),
                    FontSize = 11,
                    Foreground = SearchUi.Secondary,
                    TextWrapping = TextWrapping.Wrap,
                },
                _verdict,
            },
        };
        Grid.SetColumn(middle, 2);

        // The chevron starts invisible and appears only while the pointer is over the row, hinting
        // that the row opens a comparison.
        _chevron = new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 12,
            Foreground = SearchUi.Tertiary,
            Opacity = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(_chevron, 3);

        Children.Add(a);
        Children.Add(b);
        Children.Add(middle);
        Children.Add(_chevron);

        // A transparent brush rather than a null background keeps the whole row hit-testable, so
        // pointer events fire between children too.
        Background = new SolidColorBrush(Colors.Transparent);
        ToolTipService.SetToolTip(this, Loc.T("Comparar"));
        PointerEntered += (_, _) =>
        {
            Background = SearchUi.PrimaryOpacity(0.05);
            _chevron.Opacity = 1;
        };
        PointerExited += (_, _) =>
        {
            Background = new SolidColorBrush(Colors.Transparent);
            _chevron.Opacity = 0;
        };
    }

    /// <summary>
    /// The badge starts empty; the caller sets the verdict after construction, and may call this
    /// again to replace it.
    /// </summary>
    public void SetVerdict((string Text, Color Color) verdict)
    {
        _verdictText.Text = verdict.Text;
        _verdict.Background = new SolidColorBrush(verdict.Color);
    }

    // Thumbnails only, no caption: the calibration view shows measurements,
    // not file names.
    private static CloudThumb Thumb(string path) => new()
    {
        RelPath = path,
        Width = 72,
        Height = 72,
        CornerRadius = new CornerRadius(8),
    };
}
