/*
 * Serves the settings pane's named styles from one XAML resource dictionary, which is created on
 * first use and reused afterwards. Each property looks up its key again on every read.
 */
using System;
using Microsoft.UI.Xaml;

namespace CaldeTo.Views.Settings;

/// <summary>Named styles for the settings pane, loaded once from SettingsStyles.xaml.</summary>
public static class SettingsStyles
{
    private static ResourceDictionary? _dictionary;
    /// <summary>
    /// Nothing loads until the first style is requested; after that, the cached dictionary answers
    /// every lookup.
    /// </summary>
    private static ResourceDictionary Dictionary => _dictionary ??= new ResourceDictionary { Source = new Uri("ms-appx:///Views/Settings/SettingsStyles.xaml") };

    /// <summary>
    /// Every key must name a Style, because the cast throws for any other value.
    /// </summary>
    public static Style Get(string key) => (Style)Dictionary[key];

    public static Style SecondaryText => Get("SettingsSecondaryTextStyle");
    public static Style TertiaryText => Get("SettingsTertiaryTextStyle");
    public static Style PrimaryText => Get("SettingsPrimaryTextStyle");
    public static Style SecondaryIcon => Get("SettingsSecondaryIconStyle");
    public static Style AccentIcon => Get("SettingsAccentIconStyle");
    public static Style Separator => Get("SettingsSeparatorStyle");
    public static Style Divider => Get("SettingsDividerStyle");
    public static Style Group => Get("SettingsGroupStyle");
    public static Style DestructiveButton => Get("SettingsDestructiveButtonStyle");
    public static Style DestructiveMenuItem => Get("SettingsDestructiveMenuItemStyle");
    public static Style TabButton => Get("SettingsTabButtonStyle");
    public static Style TabButtonSelected => Get("SettingsTabButtonSelectedStyle");
}
