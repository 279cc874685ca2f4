/*
 * Resolves the user's profile, local application data and LocalLow folders into a ShaderRoots
 * record. ShaderTarget pairs an id and path with a Verified flag. The first two paths come from
 * Environment, and the third comes from the shell known-folder lookup.
 */
using System.IO;
using System.Runtime.InteropServices;

// ── Yol-çözümleme yardımcıları ──────────────────────────────────
namespace PCOptimizer;
internal sealed record ShaderTarget(string Id, string Path, bool Verified);
internal sealed record ShaderRoots(string Profile, string Local, string LocalLow)
{
    static readonly Guid LocalAppDataLow = new("A520A1A4-1780-4FF6-BD18-167343C5AF16");
    internal static ShaderRoots Known() => new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), KnownLocalLow());
    [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);
    /// <summary>
    /// A nonzero result, null pointer or missing native entry gives null, and finally always frees
    /// the shell-allocated string.
    /// </summary>
    static string? KnownLocalLow()
    {
        nint point = 0;
        try
        { var id = LocalAppDataLow; return SHGetKnownFolderPath(ref id, 0, 0, out point) == 0 && point != 0 ? Marshal.PtrToStringUni(point) : null; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ArgumentException) { return null; }
        finally { if (point != 0) Marshal.FreeCoTaskMem(point); }
    }
}
