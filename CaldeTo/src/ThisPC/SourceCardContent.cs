/*
 * Lays out an icon beside a title and subtitle, then a status chip and a progress bar. Update
 * fills every part from a sync source and its status, and can be called repeatedly on the same
 * instance.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Sync;

namespace CaldeTo.Views.ThisPC;

/// <summary>The inside of a source's tile: its icon, title and subtitle, its status chip and, while
/// it uploads, a progress bar.</summary>
public sealed class SourceCardContent : StackPanel
{
    private readonly Grid _icon = new() { Width = 44, Height = 44 };
    private readonly TextBlock _title = SyncUi.Text("", 14, FontWeights.SemiBold);
    private readonly TextBlock _subtitle = SyncUi.Text("", 11, null, SyncUi.Secondary);
    private readonly StatusChip _chip = new();
    private readonly ProgressBar _bar = new() { Minimum = 0, Maximum = 1, Height = 4, MinHeight = 4 };
    /// <summary>
    /// Id of the source whose icon is shown; a new SourceIcon is built only when the id differs, so
    /// repeated updates for one source keep the existing icon.
    /// </summary>
    private Guid? _iconOf;

    public SourceCardContent()
    {
        Spacing = 12;
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(_icon);
        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { _title, _subtitle } };
        Grid.SetColumn(titles, 1);
        row.Children.Add(titles);
        Children.Add(row);
        Children.Add(_chip);
        Children.Add(_bar);
    }

    public void Update(SyncSource source, SyncStatus status, string title, string subtitle)
    {
        if (_iconOf != source.Id)
        {
            _iconOf = source.Id;
            _icon.Children.Clear();
            _icon.Children.Add(new SourceIcon(source, 44));
        }
        _title.Text = title;
        _subtitle.Text = subtitle;
        // An empty subtitle is collapsed so it leaves no gap under the title.
        _subtitle.Visibility = subtitle.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // A switched-off source reads as paused, whatever its engine last said.
        _chip.Update(source.Enabled ? status : SyncStatus.PausedStatus);
        // The bar shows only for an enabled source with pending items.
        _bar.Visibility = source.Enabled && status.Pending > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Minimum 0 and Maximum 1 make Fraction read directly as the filled share of the bar.
        _bar.Value = status.Fraction;
    }
}
