/*
 * Holds the current language choice, picks between inline Turkish and English texts, and switches
 * the cultures to match whenever the choice is set.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace PCOptimizer;
internal static class Words
{
    internal static bool Tr
    {
        get => tr;
        set
        {
            tr = value;
            // DefaultThreadCurrentCulture covers threads that have not set their own culture,
            // while CurrentCulture and CurrentUICulture change only the calling thread.
            var c = CultureInfo.GetCultureInfo(value ? "tr-TR" : "en-US");
            CultureInfo.DefaultThreadCurrentCulture = c;
            CultureInfo.CurrentCulture = c;
            CultureInfo.CurrentUICulture = c;
        }
    }
    /// <summary>
    /// Starts as Turkish only when the UI culture's two-letter language is "tr"; the setter's
    /// culture changes do not run for this initial value.
    /// </summary>
    private static bool tr = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
    private static Dictionary<string, string[]> Load()
    {
        using Stream? resource = typeof(Words).Assembly.GetManifestResourceStream("PCOptimizer.Translations.json");
        return resource is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string[]>>(resource) ?? [];
    }
    private static readonly Dictionary<string, string[]> Catalog = Load();
    /// <summary>
    /// Every caller passes both texts inline; the current language picks one at each call.
    /// </summary>
    internal static string T(string tr, string en) => Tr ? tr : en;
}
