/*
 * Shows the signed-in account in settings: user name, server address and a logout button, plus
 * storage use for the cloud quota and for the disk that holds the user profile. OwnSections picks
 * the sections from the login state at the moment it is called. Each builder stores its controls
 * in fields and then calls Refresh, which fills only the controls that exist. Appeared subscribes
 * once to the session's property changes and asks for a quota update, and Disappeared undoes the
 * subscription. Ten quick taps on the user row open a cache debug window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CaldeTo.Core.Account;
using CaldeTo.Core;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CaldeTo.Views.Settings;

// Cuenta: la identidad arriba y, debajo, lo que cuelga de ella — el espacio. Una única cabecera
// ("Cuenta"): el logo encima y el título debajo.
internal sealed class AccountSettingsTab : SettingsTabPage
{
    /// <summary>
    /// Read once when the tab is created; every section and the change handler use this same
    /// session.
    /// </summary>
    private readonly AccountSession _session = App.Current.Session;

    /// <summary>
    /// These stay null until their builder runs, and the signed-out layout never creates them, so
    /// Refresh checks each one before use.
    /// </summary>
    private TextBlock _user, _taps;
    private TextBlock _cloudValue, _diskValue;
    private MiddleTrimmedText _server;
    private ProgressBar _cloudBar, _diskBar;
    private Grid _diskRow;

    /// <summary>
    /// _debugTaps counts taps in the current sequence, _tapReset is created on the first tap, and
    /// _observing stops the session handler from being added twice.
    /// </summary>
    private int _debugTaps;
    private DispatcherQueueTimer _tapReset;
    private bool _observing;

    public AccountSettingsTab(SettingsWindow window) : base(window, "account") { }

    protected override IEnumerable<(int Order, Func<UIElement> Build)> OwnSections()
    {
        // Sin sesión viva no hay nada de la cuenta que mostrar: un bloque con la marca y el aviso,
        // para que la hoja nunca quede vacía.
        if (!_session.IsLoggedIn)
            return [(SettingsRegistry.Order.AccountAccount, BuildSignedOut)];
        return [(SettingsRegistry.Order.AccountAccount, BuildAccount), (SettingsRegistry.Order.AccountStorage, BuildStorage)];
    }

    private UIElement BuildAccount()
    {
        // Starts collapsed; SetTaps shows it only while a sequence is between 1 and 9 taps.
        _taps = new TextBlock { FontSize = 11, Style = SettingsStyles.TertiaryText, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _user = new TextBlock { FontSize = 13, IsTextSelectionEnabled = true, Style = SettingsStyles.SecondaryText, TextTrimming = TextTrimming.CharacterEllipsis };
        var userPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        userPanel.Children.Add(_taps);
        userPanel.Children.Add(_user);
        var userRow = SettingsForm.Row(Loc.T("Usuario"), null, userPanel);
        // A transparent brush makes the whole row respond to taps, not only the text inside it.
        userRow.Background = new SolidColorBrush(Colors.Transparent);
        // The final true also delivers taps that the selectable user text has already handled, so
        // those taps still count.
        userRow.AddHandler(UIElement.TappedEvent, new TappedEventHandler((_, __) => RegisterDebugTap()), true);

        _server = new MiddleTrimmedText { FillsWidth = true };
        _server.Block.TextAlignment = TextAlignment.Right;
        _server.Block.FontSize = 13;
        _server.Block.IsTextSelectionEnabled = true;
        _server.Block.Style = SettingsStyles.SecondaryText;
        var serverRow = SettingsForm.Row(Loc.T("Servidor"), null, _server);
        // Column 1 sizes to its content and column 2 takes the remaining width, so the address can
        // stretch and be trimmed in the middle.
        serverRow.ColumnDefinitions[1].Width = GridLength.Auto;
        serverRow.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
        _server.HorizontalAlignment = HorizontalAlignment.Stretch;

        var logout = SettingsForm.Button(Loc.T("Cerrar sesión"), "\uF3B1", destructive: true);
        // The button's XamlRoot is passed so the dialog opens in this settings window.
        logout.Click += async (_, __) => await ConfirmLogoutAsync(logout.XamlRoot);

        var header = new StackPanel { Spacing = 18, Margin = new Thickness(10, 0, 10, 7), Children = { Logo() } };
        header.Children.Add(new TextBlock { Text = Loc.T("Cuenta"), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        // Fills the new controls right away instead of waiting for the first session change.
        Refresh();
        return SettingsForm.Section(header, userRow, serverRow, SettingsForm.TrailingRow(logout));
    }

    private UIElement BuildStorage()
    {
        // The cloud title is a fixed name and is not passed through Loc.
        var cloudTitle = new TextBlock { Text = "AlsalixLink", FontSize = 13 };
        var cloudRow = StorageRow(cloudTitle, "\uE753", out _cloudValue, out _cloudBar);
        var diskTitle = new TextBlock { Text = Loc.T("Almacenamiento del PC"), FontSize = 13 };
        _diskRow = StorageRow(diskTitle, "\uEDA2", out _diskValue, out _diskBar);
        Refresh();
        return SettingsForm.Section(Loc.T("Espacio"), cloudRow, _diskRow);
    }

    private UIElement BuildSignedOut()
    {
        var title = new TextBlock { Text = Loc.T("Sin sesión iniciada"), FontSize = 13, Style = SettingsStyles.SecondaryText };
        var logo = Logo();
        logo.Margin = new Thickness(10, 0, 10, 7);
        return SettingsForm.Section(logo, SettingsForm.Row(title));
    }

    /// <summary>
    /// Builds a two-row grid, with icon, title and value across the top and a progress bar spanning
    /// all three columns below. Value and bar are returned through out so the caller can keep them
    /// in fields for Refresh.
    /// </summary>
    private static Grid StorageRow(TextBlock title, string glyph, out TextBlock value, out ProgressBar bar)
    {
        var grid = new Grid
        {
            Padding = new Thickness(12, 10, 12, 11),
            ColumnSpacing = 8,
            RowSpacing = 7
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var icon = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = (Brush)Application.Current.Resources["AlsalixAccentBrush"], VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(icon);

        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        value = new TextBlock
        {
            FontSize = 13,
            Style = SettingsStyles.SecondaryText,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Tabular digits all have the same width, so the value does not shift sideways when the
        // numbers change.
        Typography.SetNumeralAlignment(value, FontNumeralAlignment.Tabular);
        Grid.SetColumn(value, 2);
        grid.Children.Add(value);

        bar = SettingsForm.SmallProgress();
        Grid.SetRow(bar, 1);
        Grid.SetColumnSpan(bar, 3);
        grid.Children.Add(bar);

        return grid;
    }

    // El logo de la aplicación: uno según el tema.
    private static FrameworkElement Logo()
    {
        // Both images stay in the grid and Sync collapses one of them. Sync runs on Loaded as well
        // as on theme changes because ActualTheme is only reliable once the grid is in the tree.
        var light = new Image { Source = new BitmapImage(new Uri("ms-appx:///Assets/Brand/CaldeToLogo.png")), Height = 34, Stretch = Stretch.Uniform };
        var dark = new Image { Source = new BitmapImage(new Uri("ms-appx:///Assets/Brand/CaldeToLogoWhite.png")), Height = 34, Stretch = Stretch.Uniform };
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(0, 4, 0, 0) };
        grid.Children.Add(light);
        grid.Children.Add(dark);
        AutomationProperties.SetName(grid, "CaldeTo");
        void Sync() { var isDark = grid.ActualTheme == ElementTheme.Dark; light.Visibility = isDark ? Visibility.Collapsed : Visibility.Visible; dark.Visibility = isDark ? Visibility.Visible : Visibility.Collapsed; }
        grid.ActualThemeChanged += (a, b) => Sync(); grid.Loaded += (_, __) => Sync();
        return grid;
    }

    private void Refresh()
    {
        if (_user is not null) _user.Text = _session.Username;
        if (_server is not null)
        {
            // Shows "—" when the session has no server address.
            var s = _session.ServerUrl?.AbsoluteUri ?? "—";
            _server.Text = s;
            ToolTipService.SetToolTip(_server, s);
        }
        if (_cloudValue is not null && _cloudBar is not null)
        {
            var used = _session.QuotaUsed;
            // The total is used plus available. For example, 2 GB used and 8 GB available gives 10
            // GB and a bar value of 0.2. Math.Min caps the bar at 1, and a zero total gives 0
            // instead of dividing by zero.
            var total = _session.QuotaUsed + _session.QuotaAvailable;
            _cloudValue.Text = Loc.F("%@ de %@", Format.Bytes(used), Format.Bytes(total));
            _cloudBar.Value = total > 0 ? Math.Min((double)used / total, 1) : 0;
        }
        if (_diskValue is not null && _diskBar is not null && _diskRow is not null)
        {
            var pc = PcStorage();
            // A null result collapses the disk row, so an unreadable drive shows nothing rather
            // than wrong numbers.
            if (pc is (long disk, long total))
            {
                _diskValue.Text = Loc.F("%@ de %@", Format.Bytes(disk), Format.Bytes(total));
                _diskBar.Value = total > 0 ? Math.Min((double)disk / total, 1) : 0;
                _diskRow.Visibility = Visibility.Visible;
            }
            else
            {
                _diskRow.Visibility = Visibility.Collapsed;
            }
        }
    }

    // Lo ocupado y el total del disco del PC, no de la nube; null si no se puede leer.
    private static (long Used, long Total)? PcStorage()
    {
        try
        {
            // Uses the root of the user profile's path, such as a drive letter root. An empty root
            // gives null.
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new DriveInfo(root);
            // Used space is the total minus the space available to the current user. A drive that
            // is not ready gives null.
            return drive.IsReady ? (drive.TotalSize - drive.AvailableFreeSpace, drive.TotalSize) : null;
        }
        catch
        {
            // Any exception while reading the drive simply hides the row.
            return null;
        }
    }

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four session properties affect what this tab shows; all other changes are
        // ignored.
        if (e.PropertyName is "QuotaUsed" or "QuotaAvailable" or "Username" or "ServerUrl")
            Refresh();
    }

    public override void Appeared()
    {
        if (!_observing)
        {
            // The _observing flag keeps repeated Appeared calls from adding the handler more than
            // once.
            _session.PropertyChanged += OnSessionChanged;
            _observing = true;
        }
        Refresh();
        // Not awaited. The new quota arrives through PropertyChanged, which calls OnSessionChanged
        // and then Refresh.
        _ = _session.RefreshQuotaAsync();
    }

    public override void Disappeared()
    {
        if (_observing)
        {
            _session.PropertyChanged -= OnSessionChanged;
            _observing = false;
        }
        // Stops the timer and clears the count, so a half-finished tap sequence does not carry
        // over to the next visit.
        _tapReset?.Stop();
        SetTaps(0);
    }

    // 10 toques sobre la fila de usuario, sin pausas de más de 2 s entre ellos, abren la ventana
    // de depuración de la caché. Cada toque reinicia el margen.
    private void RegisterDebugTap()
    {
        _tapReset?.Stop();
        // On the tenth tap the count is 9, so 9 + 1 reaches 10. The counter resets and the window
        // opens, and "10/10" is never displayed.
        if (_debugTaps + 1 >= 10)
        {
            SetTaps(0);
            DebugCacheWindow.Show(Window);
            return;
        }
        SetTaps(_debugTaps + 1);
        // The one timer is restarted on each tap; if 2 s pass with no tap, its Tick sets the count
        // back to 0.
        _tapReset ??= CreateResetTimer();
        _tapReset.Start();
    }

    private DispatcherQueueTimer CreateResetTimer()
    {
        // Created on the current thread's dispatcher, which is the UI thread the tap handler runs
        // on, so Tick can update the label.
        var t = DispatcherQueue.GetForCurrentThread().CreateTimer();
        t.Interval = TimeSpan.FromSeconds(2);
        // One-shot: it fires once per Start, and each tap starts it again.
        t.IsRepeating = false;
        t.Tick += (_, __) => SetTaps(0);
        return t;
    }

    private void SetTaps(int n)
    {
        _debugTaps = n;
        // The count is stored even when the label does not exist, so the tap logic works without
        // the account section.
        if (_taps is null) return;
        _taps.Text = $"{n}/10";
        _taps.Visibility = n > 0 && n < 10 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task ConfirmLogoutAsync(XamlRoot? root)
    {
        // Without a XamlRoot the dialog cannot be shown, so nothing happens.
        if (root is null) return;

        // El botón de cerrar sesión nunca va por defecto: Intro no puede cerrar sesión sin querer.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = Window.Theme,
            Title = Loc.T("Cerrar sesión"),
            Content = Loc.T("¿Estás seguro de que quieres cerrar sesión?"),
            PrimaryButtonText = Loc.T("Cerrar sesión"),
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Close,
            PrimaryButtonStyle = SettingsWindow.DestructiveButtonStyle()
        };
        // Only the primary button logs out; Cancel and closing the dialog leave the session as it
        // is.
        if (await DialogQueue.ShowAsync(dialog) == ContentDialogResult.Primary)
            await _session.LogoutAsync();
    }
}
