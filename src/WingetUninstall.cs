/*
 * Builds and launches a winget uninstall command for one package id. The id is checked against a
 * character whitelist before it is placed inside the quoted arguments. An elevated caller is
 * handed to the existing runner; otherwise the executable is started with the runas verb.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
namespace PCOptimizer;
internal static class WingetUninstall
{
    internal const int UacDeclined = -2;
    /// <summary>
    /// Only letters, digits and . - _ + are allowed, up to 128 characters, so no quote or space can
    /// appear inside the quoted id.
    /// </summary>
    internal static bool IsSafeId(string id) => !string.IsNullOrEmpty(id) && id.Length <= 128
        && id.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9')
            or '.' or '-' or '_' or '+');
    internal static string BuildArguments(string id)
    {
        if (!IsSafeId(id)) throw new InvalidOperationException("Güvenli olmayan paket kimliği reddedildi");
        return $"uninstall --id \"{id}\" --exact --source winget --silent --accept-source-agreements --disable-interactivity";
    }
    internal static int Execute(string exe, string id, bool isElevated,
        Func<ProcessStartInfo, TimeSpan, int> elevatedRunner, Func<int> existing, TimeSpan timeout)
    {
        var arguments = BuildArguments(id);
        // Arguments are built first, so an invalid id throws even on the elevated path, which then
        // ignores exe and arguments.
        if (isElevated) return existing();
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden, Arguments = arguments
        };
        try { return elevatedRunner(info, timeout); }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) { return UacDeclined; }
    }
}
