/*
 * Provides one static Apply hook that takes a ScrollViewer and leaves it unchanged.
 */
using Microsoft.UI.Xaml.Controls;

namespace CaldeTo.Views.ThisPC;

public static class TestScroll
{
    public static void Apply(ScrollViewer scroll)
    {
    }
}
