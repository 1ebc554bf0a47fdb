using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;

namespace CaldeTo.Views.ThisPC;

// Shows the overview, or the detail of one source when navigated with its id.
public sealed partial class ThisPCPage : Page
{
    private Guid? _sourceId;

    public ThisPCPage()
    {
        InitializeComponent();
        // Rebuilds the whole view on theme change because the SyncUi colors are read once when
        // each element is created.
        ActualThemeChanged += (_, _) => Show();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any parameter that is not a Guid yields null and shows the overview.
        _sourceId = e.Parameter as Guid?;
        Show();
    }

    private void Show()
    {
        Root.Children.Clear();
        // Clearing first keeps a single child, so repeated calls never stack views.
        Root.Children.Add(_sourceId is { } id ? (UIElement)new SourceDetailView(id) : new ThisPCView());
    }
}
