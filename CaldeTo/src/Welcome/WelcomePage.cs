/*
 * Signs the user in with either email and password or a pairing code, switching between the two
 * forms with a selector bar. Both paths go through RunAsync, which disables the inputs and shows a
 * spinner with the session's LoginPhase while the login runs. OnSessionChanged keeps that phase
 * current while the page is loaded. RunAsync also turns any exception into an error line.
 * PairAsync asks for a code, then loops: it updates a countdown and polls the code's status every
 * PollInterval until the code is linked, consumed or expired, or until its token is cancelled.
 * _pairing holds the token of the current loop, so asking for a new code, switching to email or
 * unloading the page stops the loop.
 */
using System.ComponentModel;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CaldeTo.Core.Account;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Views.Common;
using Windows.System;

namespace CaldeTo.Views.Welcome;

/// <summary>
/// The sign-in screen, shown while no session is open: email and password, or a pairing code
/// confirmed from the account panel. It never navigates; the main window swaps it for the main
/// page when the session signs in.
/// </summary>
public sealed class WelcomePage : Page
{
    /// <summary>
    /// The same session object is used for the login calls, LoginPhase and LastError.
    /// </summary>
    private readonly AccountSession _session = App.Current.Session;

    private readonly TextBox _email = new() { PlaceholderText = Loc.T("Correo electrónico"), InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) } } };
    private readonly PasswordBox _password = new() { PlaceholderText = Loc.T("Contraseña") };
    private readonly Button _signIn = new() { Content = Loc.T("Iniciar sesión"), HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly StackPanel _emailForm = new() { Spacing = 10 };

    private readonly TextBlock _code = new() { FontSize = 34, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, IsTextSelectionEnabled = true, CharacterSpacing = 200 };
    private readonly TextBlock _countdown = new() { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.7 };
    private readonly Button _newCode = new() { Content = Loc.T("Obtener código"), HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly StackPanel _pairingForm = new() { Spacing = 10, Visibility = Visibility.Collapsed };

    private readonly ProgressRing _spinner = new() { Width = 16, Height = 16, IsActive = false };
    private readonly TextBlock _phase = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _busy = new() { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = Visibility.Collapsed };
    private readonly TextBlock _error = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

    /// <summary>Cancels the pairing poll when the page goes or a new code is asked for.</summary>
    private CancellationTokenSource? _pairing;
    /// <summary>
    /// True while RunAsync runs; SignInAsync ignores button clicks and Enter while it is set.
    /// </summary>
    private bool _working;

    public WelcomePage()
    {
        RequestedTheme = ElementTheme.Dark;
        _signIn.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        _error.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];

        var logo = new Image
        {
            Source = new BitmapImage(new Uri("ms-appx:///Assets/Brand/CaldeToLogoWhite.png")),
            Height = 40, HorizontalAlignment = HorizontalAlignment.Center,
        };
        var title = new TextBlock
        {
            Text = Loc.T("Inicia sesión en CaldeTo"), FontSize = 20, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };

        var mode = new SelectorBar { HorizontalAlignment = HorizontalAlignment.Center };
        var byEmail = new SelectorBarItem { Text = Loc.T("Correo y contraseña"), IsSelected = true };
        var byCode = new SelectorBarItem { Text = Loc.T("Con un código") };
        mode.Items.Add(byEmail);
        mode.Items.Add(byCode);
        // Leaving the code tab cancels any running poll through ShowPairing.
        mode.SelectionChanged += (_, _) => ShowPairing(mode.SelectedItem == byCode);

        _emailForm.Children.Add(_email);
        _emailForm.Children.Add(_password);
        _emailForm.Children.Add(_signIn);
        _signIn.Click += (_, _) => _ = SignInAsync();
        // Enter in the password box is marked handled and signs in as the button does.
        _password.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; _ = SignInAsync(); } };

        _pairingForm.Children.Add(new TextBlock
        {
            Text = Loc.T("Pide un código y escríbelo en el panel de tu cuenta para vincular este PC."),
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Opacity = 0.8,
        });
        _pairingForm.Children.Add(_code);
        _pairingForm.Children.Add(_countdown);
        _pairingForm.Children.Add(_newCode);
        _newCode.Click += (_, _) => _ = PairAsync();

        _busy.Children.Add(_spinner);
        _busy.Children.Add(_phase);

        var card = new Border
        {
            Width = 380,
            Padding = new Thickness(28),
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 16,
                Children = { logo, title, mode, _emailForm, _pairingForm, _busy, _error },
            },
        };

        Content = new Grid { Children = { new BrandBackground(), card } };

        Loaded += (_, _) =>
        {
            // Subscribed on Loaded and removed on Unloaded, because the session outlives the page
            // and would otherwise keep calling into a page that is gone.
            _session.PropertyChanged += OnSessionChanged;
            // The reason a previous session ended, e.g. an expired sign-in; shown once.
            ShowError(_session.LastError);
            _session.LastError = null;
            _email.Focus(FocusState.Programmatic);
        };
        Unloaded += (_, _) =>
        {
            _session.PropertyChanged -= OnSessionChanged;
            // A cancelled poll ends quietly in PairAsync through its filtered catch and then
            // resets the code controls.
            _pairing?.Cancel();
        };
    }

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AccountSession.LoginPhase))
            DispatcherQueue.TryEnqueue(() => _phase.Text = _session.LoginPhase ?? "");
    }

    private void ShowPairing(bool pairing)
    {
        _emailForm.Visibility = pairing ? Visibility.Collapsed : Visibility.Visible;
        _pairingForm.Visibility = pairing ? Visibility.Visible : Visibility.Collapsed;
        // Showing the pairing form does not request a code; only the _newCode button does.
        if (!pairing) _pairing?.Cancel();
    }

    private async Task SignInAsync()
    {
        var email = _email.Text.Trim();
        // The email is trimmed but the password is not; an empty value in either field, or a login
        // already running, does nothing.
        if (_working || email.Length == 0 || _password.Password.Length == 0) return;
        await RunAsync(() => _session.LoginAsync(email, _password.Password));
    }

    /// <summary>Asks the panel for a code, shows it with its countdown and polls until the code is
    /// linked (then signs in with its secret), expires or is used elsewhere.</summary>
    private async Task PairAsync()
    {
        // The previous loop is cancelled before _pairing is replaced, so only one loop polls at a
        // time.
        _pairing?.Cancel();
        var cts = _pairing = new CancellationTokenSource();
        ShowError(null);
        _newCode.IsEnabled = false;
        try
        {
            var start = await PanelAuthService.StartPairingAsync(cts.Token);
            _code.Text = start.Code;
            // The expiry is measured on the local clock from when the answer arrives; for example,
            // an ExpiresIn of 600 first shows "10:00". The countdown then changes only once per
            // poll interval.
            var expires = DateTimeOffset.Now.AddSeconds(start.ExpiresIn);
            while (!cts.IsCancellationRequested)
            {
                var left = expires - DateTimeOffset.Now;
                _countdown.Text = left > TimeSpan.Zero ? Loc.F("Caduca en %@", left.ToString(@"m\:ss")) : "";
                await Task.Delay(TimeSpan.FromSeconds(start.PollInterval), cts.Token);
                // left is measured before the delay, so after it reaches zero the server is not
                // asked again and the status is taken as Expired locally.
                var status = left > TimeSpan.Zero
                    ? await PanelAuthService.PairingStatusAsync(start.Secret, cts.Token)
                    : PairingStatus.Expired;
                if (status == PairingStatus.Pending) continue;
                if (status == PairingStatus.Linked)
                    await RunAsync(() => _session.LoginAsync(start.Secret));
                else
                    ShowError(status == PairingStatus.Consumed
                        ? Loc.T("Este código ya se usó. Pide otro.")
                        : Loc.T("El código ha caducado. Pide otro."));
                // Any status other than Pending ends the loop, either after the sign-in attempt or
                // after showing an error.
                break;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex) { ShowError(TransportErrors.Describe(ex)); }
        // If a newer PairAsync has replaced _pairing, the controls belong to it. Otherwise this
        // call clears the code and countdown and re-enables the button, including after a
        // cancellation from ShowPairing or Unloaded.
        if (cts != _pairing) return;
        _code.Text = "";
        _countdown.Text = "";
        _newCode.Content = Loc.T("Pedir otro código");
        _newCode.IsEnabled = true;
    }

    /// <summary>One sign-in attempt: inputs off and the spinner with the session's phase while it
    /// runs; a failure is shown in words.</summary>
    private async Task RunAsync(Func<Task> login)
    {
        // Set before the first await, so a second Enter during the attempt is ignored.
        _working = true;
        ShowError(null);
        SetBusy(true);
        try { await login(); }
        catch (Exception ex) { ShowError(TransportErrors.Describe(ex)); }
        finally
        {
            // Runs on failure too, so the inputs never stay disabled.
            _working = false;
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        // _newCode is included so a code cannot be requested during a sign-in.
        _email.IsEnabled = _password.IsEnabled = _signIn.IsEnabled = _newCode.IsEnabled = !busy;
        _busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _spinner.IsActive = busy;
        // Read directly because OnSessionChanged reports only later changes.
        _phase.Text = _session.LoginPhase ?? "";
    }

    private void ShowError(string? message)
    {
        _error.Text = message ?? "";
        // ShowError(null) is how each attempt clears the previous message; an empty message also
        // hides the line.
        _error.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
}
