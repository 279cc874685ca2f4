/*
 * Holds the UI preference record and the game-discovery result shape, and loads and saves the
 * preferences as ui-preferences.json under DataPaths.Root through PhysicalGpuValidation.
 */
using System.IO;
using System.Text.Json;

namespace PCOptimizer.Presentation;

internal record UiPreferences(bool Turkish, string Theme, bool ReduceMotion, bool DiscoverGames,
    bool DiscoverInstalledGames = false);

internal static class PreferenceStore
{
    internal static UiPreferences Load()
    {
        try
        {
            return PhysicalGpuValidation.Load<UiPreferences>(Path.Combine(DataPaths.Root, "ui-preferences.json"));
        }
        catch
        {
            // Any exception while loading yields defaults: the language flag from Words.Tr, the
            // Dark theme, reduced motion on, and both discovery options off.
            return new UiPreferences(Words.Tr, "Dark", true, false);
        }
    }

    internal static void Save(UiPreferences preferences)
    {
        DataPaths.Folder("Logs");
        PhysicalGpuValidation.Save(Path.Combine(DataPaths.Root, "ui-preferences.json"), preferences);
    }
}

internal sealed record GameDiscoveryResult(
    IReadOnlyList<GameChoice> Games,
    int UnreadableSources);
