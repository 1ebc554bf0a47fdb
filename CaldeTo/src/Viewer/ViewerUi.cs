using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Localization;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// Piezas de UI del visor: helpers de materiales/temas, animaciones fluidas y
/// los diálogos compartidos (alta de álbum, confirmación de destructivas).
/// </summary>
public static class ViewerUi
{
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons");

    private static readonly HashSet<DispatcherQueueTimer> PendingTimers = new();

    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    // Materiales translúcidos de cabecera (alfa 240) y tarjeta (alfa 247).
    public static Brush HeaderMaterial(bool dark) => Solid(240, dark ? (byte)39 : (byte)249, dark ? (byte)39 : (byte)249, dark ? (byte)39 : (byte)249);
    public static Brush CardMaterial(bool dark) => Solid(247, dark ? (byte)42 : (byte)251, dark ? (byte)42 : (byte)251, dark ? (byte)42 : (byte)251);

    /// <summary>Pildora translúcida fina (chrome flotante sobre medios).</summary>
    public static Brush UltraThinDark() => Solid(166, 32, 32, 32);

    public static SolidColorBrush Solid(byte a, byte r, byte g, byte b) => new(Color.FromArgb(a, r, g, b));

    /// <summary>
    /// Rosa "iOS": #FF2D55 (claro) / #FF375F (oscuro) — favoritos y acciones
    /// destructivas. Acento propio, independiente del acento de la app.
    /// </summary>
    public static SolidColorBrush Pink(bool dark) => dark ? Solid(255, 255, 55, 95) : Solid(255, 255, 45, 85);

    /// <summary>
    /// Rojo "iOS": #FF3B30 (claro) / #FF453A (oscuro) — destructivo crítico
    /// (borrar permanentemente) y estados de error/quemado.
    /// </summary>
    public static SolidColorBrush Red(bool dark) => dark ? Solid(255, 255, 69, 58) : Solid(255, 255, 59, 48);

    /// <summary>
    /// Glifo de Segoe Fluent Icons con tamaño explícito y color opcional.
    /// </summary>
    public static FontIcon Icon(string glyph, double size, Brush? foreground = null)
    {
        var icon = new FontIcon { Glyph = glyph, FontSize = size, FontFamily = IconFont };
        if (foreground != null) icon.Foreground = foreground;
        return icon;
    }

    public static void AttachBadgeShadow(FrameworkElement maskSource, FrameworkElement host, float blur = 4f, float opacity = 0.55f, float offsetY = .5f)
    {
        CompositionBrush? mask = maskSource switch
        {
            TextBlock t => t.GetAlphaMask(),
            Microsoft.UI.Xaml.Shapes.Shape s => s.GetAlphaMask(),
            Image i => i.GetAlphaMask(),
            _ => null
        };

        // Only TextBlock, Shape and Image provide an alpha mask. For any other element no shadow
        // is attached.
        if (mask is null) return;

        var compositor = ElementCompositionPreview.GetElementVisual(host).Compositor;
        var sprite = compositor.CreateSpriteVisual();

        var shadow = compositor.CreateDropShadow();
        shadow.Mask = mask;
        shadow.BlurRadius = blur;
        // The opacity is scaled to an alpha byte: 0.55 * 255 = 140.25, which is truncated to 140.
        shadow.Color = Windows.UI.Color.FromArgb((byte)(opacity * 255), 0, 0, 0);
        shadow.Offset = new System.Numerics.Vector3(0, offsetY, 0);

        sprite.Shadow = shadow;
        sprite.Size = new System.Numerics.Vector2((float)maskSource.ActualWidth, (float)maskSource.ActualHeight);

        // The sprite follows the mask source's size, because ActualWidth and ActualHeight can
        // still be 0 before layout.
        maskSource.SizeChanged += (_, e) => sprite.Size = new System.Numerics.Vector2((float)e.NewSize.Width, (float)e.NewSize.Height);

        // This sets the host's single child visual, so it replaces any visual attached there
        // earlier.
        ElementCompositionPreview.SetElementChildVisual(host, sprite);
    }

    // ——— Animaciones ———

    /// <summary>
    /// Programa <paramref name="action"/> dentro de <paramref name="delay"/>
    /// sobre la cola dada. Los timers pendientes se rastrean hasta que disparan.
    /// </summary>
    public static void After(DispatcherQueue queue, TimeSpan delay, Action action)
    {
        DispatcherQueueTimer timer = queue.CreateTimer();
        timer.Interval = delay;
        timer.IsRepeating = false;
        // The static set holds a reference to each pending timer until it fires. The lock guards
        // it, since calls may come from different dispatcher queues.
        lock (PendingTimers) PendingTimers.Add(timer);
        timer.Tick += (t, _) =>
        {
            // The timer removes itself before running the action, so the set holds a timer only
            // while it is pending, even if the action throws.
            lock (PendingTimers) PendingTimers.Remove(t);
            action();
        };
        timer.Start();
    }

    /// <summary>
    /// Recorta el centro de <paramref name="text"/> con "…" hasta que quepa en
    /// <paramref name="maxWidth"/> con la fuente dada — como NSLineBreakByTruncatingMiddle:
    /// mantiene el principio y el final del nombre (útil para nombres de álbum).
    /// Con «maxWidth» 0/negativo (bar aún sin layout) devuelve «text» sin cambios.
    /// </summary>
    public static string MiddleTrim(string text, double maxWidth, double fontSize, FontWeight weight)
    {
        if (maxWidth <= 0 || string.IsNullOrEmpty(text)) return text;

        // A single cached TextBlock is reused for every measurement. It is static and never reset,
        // so this method is meant for the UI thread only.
        TextBlock measurer = _measurer ??= new TextBlock();

        double Width(string s)
        {
            measurer.Text = s;
            // With unbounded space the TextBlock reports its natural single-line width.
            measurer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return measurer.DesiredSize.Width;
        }

        // Font settings must be applied before the first Width call, or the full text would be
        // measured with the previous call's font.
        measurer.FontSize = fontSize;
        measurer.FontWeight = weight;
        if (Width(text) <= maxWidth) return text;

        // Prefijo + elipsis + sufijo, buscando el reparto que más se
        // acerca al límite (como la truncación media de AppKit).
        int lo = 0, hi = text.Length - 1;
        // If no split fits, not even one character, the result is the ellipsis alone.
        string best = "…";
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            int head = (mid + 1) / 2, tail = mid - head;
            // When tail is 0, text[^0..] is the empty string, so the candidate ends in the
            // ellipsis.
            string candidate = text[..head] + "…" + text[^tail..];
            // A fitting candidate moves the search toward keeping more characters. Width grows
            // with the kept count, so the last fitting candidate is the longest one that fits.
            if (Width(candidate) <= maxWidth) { best = candidate; lo = mid + 1; }
            else hi = mid - 1;
        }
        return best;
    }

    private static TextBlock? _measurer;

    /// <summary>
    /// Barra deslizable desde abajo: anima solo Y y opacidad.
    /// <paramref name="distance"/> es lo que se desliza (el Y del
    /// TranslateTransform cuando está oculta).
    /// </summary>
    public static void SlideFromBottom(FrameworkElement element, bool visible, double seconds = 0.2, double distance = 40)
    {
        TranslateTransform transform;
        // An existing TranslateTransform is reused so a running slide continues from its current
        // Y. Any other kind of RenderTransform is replaced.
        if (element.RenderTransform is TranslateTransform existing)
        {
            transform = existing;
        }
        else
        {
            transform = new TranslateTransform();
            element.RenderTransform = transform;
        }

        // No repitas la animación si la barra ya está en el estado pedido:
        // bastan su Visibility y el Tag "hiding".
        bool currentlyOpen = element.Visibility == Visibility.Visible
            && element.Tag as string != "hiding";
        if (visible == currentlyOpen) return;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        Duration duration = new(TimeSpan.FromSeconds(seconds));

        var story = new Storyboard();
        var slide = new DoubleAnimation { To = visible ? 0 : distance, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(slide, transform);
        Storyboard.SetTargetProperty(slide, "Y");
        var fade = new DoubleAnimation { To = visible ? 1 : 0, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(fade, element);
        Storyboard.SetTargetProperty(fade, "Opacity");
        story.Children.Add(slide);
        story.Children.Add(fade);

        if (visible)
        {
            element.Tag = null;
            // Si está cerrada, colócala debajo y totalmente invisible ANTES de
            // mostrarla; si sigue visible (se estaba ocultando), la animación
            // parte de donde esté.
            if (element.Visibility != Visibility.Visible)
            {
                transform.Y = distance;
                element.Opacity = 0;
                element.Visibility = Visibility.Visible;
            }
        }
        else
        {
            element.Tag = "hiding";
            // The Tag check stops a stale hide from collapsing the bar after a later show call has
            // cleared the tag.
            story.Completed += (_, _) =>
            {
                if (element.Tag as string == "hiding") element.Visibility = Visibility.Collapsed;
            };
        }

        story.Begin();
    }

    /// <summary>
    /// Fundido de entrada/salida: anima solo Opacity y colapsa el elemento
    /// al terminar de ocultarse, para que deje de pintar.
    /// </summary>
    public static void Fade(UIElement element, bool visible, double seconds)
    {
        var story = new Storyboard();
        var fade = new DoubleAnimation { To = visible ? 1 : 0, Duration = new Duration(TimeSpan.FromSeconds(seconds)), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(fade, element);
        Storyboard.SetTargetProperty(fade, "Opacity");
        story.Children.Add(fade);

        if (visible)
        {
            // The element is made visible before the animation starts, because a collapsed element
            // would not render the fade-in.
            element.Visibility = Visibility.Visible;
        }
        else
        {
            // The bar is collapsed only if the fade really reached 0, so a fade-in started
            // meanwhile is not undone by this handler.
            story.Completed += (_, _) => { if (element.Opacity == 0) element.Visibility = Visibility.Collapsed; };
        }

        story.Begin();
    }

    // ——— Diálogos del visor ———

    /// <summary>
    /// Pinta el botón primario del diálogo como botón Accent estándar de WinUI
    /// en rojo, para marcar la acción destructiva.
    /// </summary>
    public static void StyleDestructive(ContentDialog dialog)
    {
        dialog.PrimaryButtonStyle = (Style)Application.Current.Resources["AccentButtonStyle"];
        SolidColorBrush red = Solid(255, 196, 43, 28);
        // These resources are set on the dialog itself, so they override the accent keys only
        // inside this dialog.
        dialog.Resources["AccentButtonBackground"] = red;
        dialog.Resources["AccentButtonBackgroundPointerOver"] = Solid(255, 176, 38, 25);
        dialog.Resources["AccentButtonBackgroundPressed"] = Solid(255, 154, 34, 22);
        dialog.Resources["AccentButtonForeground"] = new SolidColorBrush(Microsoft.UI.Colors.White);
        dialog.Resources["AccentButtonForegroundPointerOver"] = new SolidColorBrush(Microsoft.UI.Colors.White);
        dialog.Resources["AccentButtonForegroundPressed"] = Solid(204, 255, 255, 255);
        dialog.Resources["AccentButtonBorderBrush"] = red;
        dialog.Resources["AccentButtonBorderBrushPointerOver"] = red;
        dialog.Resources["AccentButtonBorderBrushPressed"] = red;
    }

    /// <summary>Confirmación genérica de acción destructiva — sin botón por defecto.</summary>
    public static async Task<bool> ConfirmDeleteAsync(XamlRoot root, string title, string destructiveTitle, ElementTheme theme = ElementTheme.Default)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = Loc.T("Se borrará del servidor, de tus álbumes y de favoritos."), TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = destructiveTitle,
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.None,
            RequestedTheme = theme
        };
        StyleDestructive(dialog);
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>Nombre del nuevo álbum (Enter confirma) — null si se cancela.</summary>
    public static async Task<string?> AskNewAlbumNameAsync(XamlRoot root, int count, ElementTheme theme = ElementTheme.Default)
    {
        var box = new TextBox { PlaceholderText = Loc.T("Nombre del álbum"), Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(box);
        if (count > 0) panel.Children.Add(new TextBlock { Text = Loc.F("Se añadirán %lld elementos", count), FontSize = 12, Foreground = Res("TextFillColorSecondaryBrush") });

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = Loc.T("Nuevo álbum"),
            Content = panel,
            PrimaryButtonText = Loc.T("Crear"),
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            RequestedTheme = theme
        };
        // Whitespace-only names keep the Create button disabled.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;
        box.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter && box.Text.Trim().Length > 0)
            {
                e.Handled = true;
                // Hide() makes ShowAsync return None. The Tag records that Enter confirmed the
                // dialog.
                dialog.Tag = "create";
                dialog.Hide();
            }
        };
        // The focus call waits for Opened, because the box can take focus only once the dialog is
        // shown.
        dialog.Opened += (_, _) => box.Focus(FocusState.Programmatic);

        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary || dialog.Tag as string == "create"
            ? OrNull(box.Text.Trim()) : null;

        // The trimmed text is never returned as an empty string; it becomes null.
        static string? OrNull(string s) => s.Length > 0 ? s : null;
    }

}
