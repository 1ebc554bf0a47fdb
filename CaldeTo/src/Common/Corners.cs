/*
 * Shared corner radii, with Of turning one value into a uniform CornerRadius.
 */
using Microsoft.UI.Xaml;

namespace CaldeTo.Views.Common;

public static class Corners
{
    public const double Inner = 5;
    public const double Button = 8;
    public const double Floating = 12;

    public static CornerRadius Of(double radius) => new(radius);
}
