/*
 * Checks that the language saved in settings is the one localization loads on the next start,
 * using the .xcstrings catalogs embedded in the test assembly. The test points AppPaths.Root at a
 * temp folder and keeps the default cultures. Its finally block removes the setting, restores the
 * root and cultures, and resets Loc, so later tests see the original state.
 */
using System.Globalization;
using System.Reflection;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;

namespace CaldeTo.Tests;

[Collection(AppDataCollection.Name)]
public class ShellTests
{
    /// <summary>The app's catalogs, in the order App.InitializeLocalization passes them.</summary>
    private static List<Stream> Catalogs()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The order is Localizable.xcstrings first, then Windows.xcstrings, then any others. Only
        // the first two are expected to exist.
        return assembly.GetManifestResourceNames()
            .Where(n => n.EndsWith(".xcstrings", StringComparison.Ordinal))
            .OrderBy(n => n == "Localizable.xcstrings" ? 0 : n == "Windows.xcstrings" ? 1 : 2)
            .Select(n => assembly.GetManifestResourceStream(n)!)
            .ToList();
    }

    private static void Start(IEnumerable<string> system)
    {
        var streams = Catalogs();
        // When no language is stored, "system" is passed, which leaves the choice to the system
        // list.
        Loc.Initialize(streams, AppSettings.GetString("language") ?? "system", system);
        // The streams are disposed as soon as Initialize returns, so it must have read them by
        // then.
        foreach (var s in streams) s.Dispose();
    }

    [Fact]
    public void The_language_the_general_tab_stores_is_the_catalog_the_next_start_loads()
    {
        var root = AppPaths.Root;
        var culture = (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture);
        AppPaths.Root = Directory.CreateTempSubdirectory("caldeto-shell").FullName;
        try
        {
            Assert.Equal(2, Catalogs().Count);

            // AppLanguage.Apply writes the choice; the start reads it back.
            AppSettings.Set("language", "en");
            AppSettings.Flush();
            // The system list says Catalan, but the stored "en" is what loads.
            Start(["ca-ES"]);
            Assert.Equal("en", Loc.Language);
            Assert.Equal("Home", Loc.T("Inicio"));
            Assert.Equal("Quit", Loc.T("Salir"));                       // from Windows.xcstrings
            Assert.Equal("3 GB of 5 GB", Loc.F("%@ de %@", "3 GB", "5 GB"));
        }
        finally
        {
            AppSettings.Remove("language");
            AppSettings.Flush();
            AppPaths.Root = root;
            // Resets to no catalogs and Spanish, so later tests don't inherit English strings.
            Loc.Initialize([], "es", []);
            (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = culture;
        }
    }
}
