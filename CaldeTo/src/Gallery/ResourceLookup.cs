using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace CaldeTo.Views.Gallery;

/// <summary>
/// Busca un recurso subiendo por el árbol visual desde un elemento: en cada uno,
/// primero en su diccionario del tema activo y luego en su propio diccionario;
/// si no aparece, en los recursos de la aplicación.
/// </summary>
internal static class ResourceLookup
{
    /// <summary>
    /// The dictionary it is called on is not used; the search always starts from the given element.
    /// </summary>
    public static object? Lookup(this ResourceDictionary _, string key, FrameworkElement from)
    {
        for (DependencyObject? d = from; d is not null; d = VisualTreeHelper.GetParent(d))
        {
            // The element's own ActualTheme picks the theme dictionary, so a subtree with a forced
            // theme gets its own brushes.
            if (d is FrameworkElement fe && TryGet(fe.Resources, key, fe.ActualTheme, out var theme))
                return theme;
        }
        // Returns null when no element and not the application has the key.
        return Application.Current.Resources.TryGetValue(key, out var r) ? r : null;
    }

    static bool TryGet(
        ResourceDictionary dict, string key, ElementTheme theme, out object? value)
    {
        // Any theme other than Dark, including Default, reads the Light dictionary.
        if (dict.ThemeDictionaries.TryGetValue(
                theme == ElementTheme.Dark ? "Dark" : "Light", out var td)
            && td is ResourceDictionary byTheme && byTheme.TryGetValue(key, out value))
        {
            return true;
        }
        // A key missing from the theme dictionary falls back to the element's plain dictionary.
        return dict.TryGetValue(key, out value);
    }
}
