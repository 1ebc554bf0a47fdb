/*
 * A ContentControl with a single-presenter template that tracks hover and press from pointer
 * events, capturing the pointer while the left button is down. Each state change goes through Set,
 * which updates the cursor, then calls the virtual OnVisualChanged, then raises VisualChanged.
 * Click is raised on a release while still pressed and hovered, or on Enter or Space.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// A clickable surface with no chrome of its own: the owner paints hover and press through
/// <see cref="VisualChanged"/>. The whole rectangle takes the pointer, not just the content's ink.
/// </summary>
public class PlainButton : ContentControl
{
    /// <summary>One presenter that draws the control's own background, border and corners.</summary>
    private static ControlTemplate? _template;

    public event RoutedEventHandler? Click;
    public event Action<PlainButton>? VisualChanged;

    public bool IsHovered { get; private set; }
    public bool IsPressed { get; private set; }

    public PlainButton()
    {
        // The template is parsed once and shared by every instance.
        Template = _template ??= (ControlTemplate)XamlReader.Load(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ContentControl'>" +
            "<ContentPresenter Content='{TemplateBinding Content}' ContentTemplate='{TemplateBinding ContentTemplate}'" +
            " Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'" +
            " BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='{TemplateBinding CornerRadius}'" +
            " Padding='{TemplateBinding Padding}' HorizontalContentAlignment='{TemplateBinding HorizontalContentAlignment}'" +
            " VerticalContentAlignment='{TemplateBinding VerticalContentAlignment}' /></ControlTemplate>");
        // A transparent brush, unlike no brush, is hit-testable in XAML, so empty areas of the
        // control take the pointer.
        Background = new SolidColorBrush(Colors.Transparent);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        IsTabStop = true;
        UseSystemFocusVisuals = true;

        PointerEntered += (_, _) => Set(hovered: true, IsPressed);
        // Leaving clears both states, so releasing the button outside does not click.
        PointerExited += (_, _) => Set(hovered: false, pressed: false);
        PointerCaptureLost += (_, _) => Set(IsHovered, pressed: false);
        PointerPressed += (_, e) =>
        {
            // Only the primary button presses; the right button is left to the context menu.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // Capture makes the release arrive here even if the pointer has moved off the control.
            CapturePointer(e.Pointer);
            Set(IsHovered, pressed: true);
            e.Handled = true;
        };
        PointerReleased += (_, e) =>
        {
            // Read before Set clears IsPressed.
            var click = IsPressed && IsHovered;
            ReleasePointerCapture(e.Pointer);
            Set(IsHovered, pressed: false);
            if (click) { e.Handled = true; Click?.Invoke(this, new RoutedEventArgs()); }
        };
        KeyDown += (_, e) =>
        {
            if (e.Key is not (VirtualKey.Enter or VirtualKey.Space)) return;
            e.Handled = true;
            Click?.Invoke(this, new RoutedEventArgs());
        };
    }

    private void Set(bool hovered, bool pressed)
    {
        // Repeated events with no change call no subscribers.
        if (hovered == IsHovered && pressed == IsPressed) return;
        IsHovered = hovered;
        IsPressed = pressed;
        // A hand cursor is shown while hovered; null restores the default cursor.
        ProtectedCursor = hovered ? InputSystemCursor.Create(InputSystemCursorShape.Hand) : null;
        OnVisualChanged();
        VisualChanged?.Invoke(this);
    }

    protected virtual void OnVisualChanged() { }
}
