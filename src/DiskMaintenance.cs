/*
 * Runs a read-only Storage API analysis of the volume that holds the Windows system folder. It
 * first checks for an administrator session, for no known game running, for a one-letter fixed
 * local root, and for exactly one matching MSFT_Volume. Each check that fails returns a Turkish
 * status string instead of calling Optimize.
 */
using System.Management;
using System.Security.Principal;

namespace PCOptimizer;

/// <summary>
/// Analysis of the system volume through the Windows Storage API (MSFT_Volume.Optimize with only
/// Analyze set). ReTrim and defrag are never run.
/// </summary>
internal static class DiskMaintenance
{
    internal static string AnalyzeSystemVolume()
    {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            return "Atlandı: disk analizi için yönetici oturumu gerekli.";
        if (Engine.KnownGameRunning()) return "Atlandı: bilinen oyun çalışıyor; disk analizi ertelendi.";
        var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
        // The root must look like "C:\": three characters with an ASCII letter first, because that
        // letter is joined into the WQL text below.
        if (root is not { Length: 3 } || !char.IsAsciiLetter(root[0])) return "Atlandı: sistem birimi doğrulanamadı.";
        if (!LocalPathPolicy.TryFixedLocal(root, out _)) return "Atlandı: sistem birimi yerel sabit disk değil.";
        // The drive letter was checked to be one ASCII letter above.
        using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_Volume WHERE DriveLetter='" + root[0] + "'");
        using var found = searcher.Get();
        // The results are listed once, so the count check and the disposal in finally work on the
        // same objects.
        var volumes = found.Cast<ManagementObject>().ToList();
        try
        {
            // No match or several matches mean the volume is ambiguous, so Optimize is not called.
            if (volumes.Count != 1) return "Atlandı: disk birimi eşlemesi kesin değil.";
            using var input = volumes[0].GetMethodParameters("Optimize");
            // Only Analyze is true; every other operation flag is set false, so the call only
            // reports.
            input["Analyze"] = true;
            input["ReTrim"] = false;
            input["Defrag"] = false;
            input["SlabConsolidate"] = false;
            input["TierOptimize"] = false;
            using var output = volumes[0].InvokeMethod("Optimize", input, null);
            // ReturnValue 0 counts as success; any other code is shown as it is.
            uint code = Convert.ToUInt32(output["ReturnValue"]);
            return code == 0 ? "Windows Storage API ile sistem birimi analizi tamamlandı. ReTrim ve defrag çalıştırılmadı."
                : "Başarısız: Windows disk analiz API hata kodu: " + code;
        }
        finally { foreach (var volume in volumes) volume.Dispose(); }
    }
}
