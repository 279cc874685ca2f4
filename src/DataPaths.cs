using System.Text.RegularExpressions;
using PCOptimizer.Presentation;

namespace PCOptimizer;

/// <summary>
/// The program's local data folder and the masking of user paths and names in text that is
/// logged, reported or shown. Records are written through Folder(name) and counted through
/// Path.Combine(Root, name, ...), so Folder must return exactly that path.
/// </summary>
internal static class DataPaths
{
    internal static string Root => Engine.Root;

    /// <summary>
    /// The only categories a user may delete. Backups stay, because they hold what undo needs.
    /// </summary>
    private static readonly string[] Deletable = { "Reports", "Logs", "Exports" };

    internal static string Folder(string name)
    {
        var folder = Path.Combine(Root, name);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The user's own folders become their environment-variable names, any other profile under
    /// Users loses its name, and the user and machine names (three characters or more, as whole
    /// words) become "…". Null gives "".
    /// </summary>
    internal static string Mask(string? text)
    {
        var s = text ?? "";
        foreach (var (folder, name) in new[] {
            (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "%LOCALAPPDATA%"),
            (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%APPDATA%"),
            (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%") })
            if (folder.Length >= 3) s = s.Replace(folder, name, StringComparison.OrdinalIgnoreCase);
        s = Regex.Replace(s, @"(?i)(\b[A-Z]:[\\/]+Users[\\/]+)[^\\/:*?""<>|\r\n]+", "$1…");
        foreach (var name in new[] { Environment.UserName, Environment.MachineName })
            if (name.Length >= 3)
                s = Regex.Replace(s, @"(?<![\p{L}\p{N}_])" + Regex.Escape(name) + @"(?![\p{L}\p{N}_])", "…", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return s;
    }

    /// <summary>
    /// A folder as the interface shows it, without the user name.
    /// </summary>
    internal static string Friendly(string path) => Mask(path);

    /// <summary>
    /// Technical text as the interface shows it; null gives "".
    /// </summary>
    internal static string Display(string? text) => Mask(text);

    internal static string DisplayCategory(string category)
    {
        var entry = UiCatalog.Entries[category];
        return Words.Tr ? entry.Tr : entry.En;
    }

    /// <summary>
    /// Deletes the files of Reports, Logs or Exports, never Backups. The walk checks the folder
    /// first and does not follow links.
    /// </summary>
    internal static void DeleteCategory(string category)
    {
        if (!Deletable.Contains(category, StringComparer.Ordinal))
            throw new InvalidOperationException(Words.T("Bu kategori silinemez: ", "This category cannot be deleted: ") + category);
        var root = Folder(category);
        SafeCleanup.ValidateRoot(root);
        Empty(new DirectoryInfo(root));
    }

    private static void Empty(DirectoryInfo folder)
    {
        foreach (var file in folder.EnumerateFiles())
            if ((file.Attributes & FileAttributes.ReparsePoint) == 0) file.Delete();
        foreach (var directory in folder.EnumerateDirectories())
            if ((directory.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                Empty(directory);
                directory.Delete();
            }
    }

    /// <summary>
    /// The data folder and each category's file count, size and retention. Never throws: a
    /// folder that cannot be read gives its masked error instead.
    /// </summary>
    internal static string DescribeSafely()
    {
        try
        {
            var t = new UiCatalog();
            return Words.T("Yerel veri klasörü: ", "Local data folder: ") + Friendly(Root) + "\r\n"
                + string.Join("\r\n", PrivacyStore.Categories(t).Select(c => c.Name + ": " + c.Count + " · " + c.Size + " · " + c.Retention));
        }
        catch (Exception e) { return e.GetType().Name + ": " + Mask(e.Message); }
    }
}
