using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;

namespace CaldeTo.Views.Files;

/// <summary>Anchos compartidos de la vista Lista (ver CustomColumnLayout del Swift):
/// el ancho libre del card se reparte en Nombre + Tipo; Nombre puede arrastrarse.
/// <see cref="ObservableObject"/>: la cabecera enlaza sus anchos con x:Bind.</summary>
public sealed partial class FilesColumns : ObservableObject
{
    public const double SizeWidth = 90;
    public const double ModifiedWidth = 160;
    public const double NameMin = 220;
    public const double NameIdeal = 380;
    public const double KindMin = 90;
    public const double KindIdeal = 130;

    public double? UserNameWidth { get; set; }

    [ObservableProperty]
    private GridLength _name = new(NameIdeal);

    [ObservableProperty]
    private GridLength _kind = new(KindIdeal);

    public void Layout(double available)
    {
        // The floor keeps free width at least NameMin + KindMin (310), so both minimums always
        // fit. For example, 700 available leaves 450 after the fixed Size and Modified columns.
        var free = Math.Max(available - SizeWidth - ModifiedWidth, NameMin + KindMin);
        double nameW, kindW;
        if (UserNameWidth is double userName)
        {
            // Math.Max keeps the upper bound at or above NameMin, because Math.Clamp throws when
            // min exceeds max. Kind then takes whatever Name leaves.
            nameW = Math.Clamp(userName, NameMin, Math.Max(NameMin, free - KindMin));
            kindW = free - nameW;
        }
        else
        {
            // With free = 450, extra is -60 and name gets 380 - 30 = 350. Kind gets 100, and name
            // is then recomputed so the two add up to free exactly.
            var extra = free - NameIdeal - KindIdeal;
            nameW = Math.Max(NameMin, NameIdeal + extra / 2);
            kindW = Math.Max(KindMin, free - nameW);
            nameW = free - kindW;
        }
        Name = new GridLength(Math.Floor(nameW));
        // Widths are floored to whole pixels, and Kind is held at KindMin or wider even after
        // flooring.
        Kind = new GridLength(Math.Max(KindMin, Math.Floor(kindW)));
    }
}
