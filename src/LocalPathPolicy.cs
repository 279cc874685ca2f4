using System.IO;

namespace PCOptimizer;

/// <summary>
/// Accepts only paths on a fixed local drive before any remover walks below it.
/// </summary>
internal static class LocalPathPolicy
{
    /// <summary>
    /// Only "X:\" or "X:/" forms pass, which rules out UNC, device, drive-relative and rooted paths
    /// without a drive.
    /// </summary>
    internal static bool TryFixedLocal(string path, out string full,
        Func<string, DriveType>? driveType = null)
    {
        full = "";
        // Windows drive designators are ASCII.
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !char.IsAsciiLetter(path[0])
            || path[1] != ':' || path[2] is not ('\\' or '/') || !Path.IsPathFullyQualified(path))
            return false;
        try
        {
            full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            // A root of length 3, such as "C:\", is required before the drive type is asked.
            return root is { Length: 3 }
                && (driveType ?? (r => new DriveInfo(r).DriveType))(root) == DriveType.Fixed;
        }
        catch { full = ""; return false; }
    }

    /// <summary>A fixed drive counts only when it also reports ready.</summary>
    internal static bool ReadyFixed(DriveType type, Func<bool> ready)
        => type == DriveType.Fixed && ready();

    internal static bool ExistingLocalFile(string path,
        Func<string, DriveType>? driveType = null,
        Action<string>? validateParent = null,
        Func<string, bool>? exists = null)
    {
        if (!TryFixedLocal(path, out var full, driveType))
            return false;
        var parent = Path.GetDirectoryName(full);
        if (parent is null) return false;
        // A throw from the parent check or the existence probe counts as not found.
        try
        {
            (validateParent ?? SafeCleanup.ValidateRoot)(parent);
            return (exists ?? File.Exists)(full);
        }
        catch { return false; }
    }
}
