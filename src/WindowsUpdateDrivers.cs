using System.Runtime.InteropServices;

namespace PCOptimizer;

/// <summary>
/// Sürücü güncellemelerini Windows Update Agent COM API üzerinden arar ve kurar:
/// kurulmamış, gizlenmemiş sürücü güncellemeleri listelenir; seçilenler Microsoft'un
/// kendi indirme + kurulum akışıyla yüklenir.
/// </summary>
sealed class WindowsUpdateDrivers : IDriverSource
{
    /// <summary>
    /// Shared by Search and Install so the install-time lookup sees the same kind of offers that
    /// was listed.
    /// </summary>
    const string Criteria = "IsInstalled=0 and Type='Driver' and IsHidden=0";

    static object NewSession()
    {
        var t = Type.GetTypeFromProgID("Microsoft.Update.Session")
                ?? throw new InvalidOperationException("Windows Update Agent bulunamadı");
        dynamic s = Activator.CreateInstance(t)!;
        // Microsoft'un arama/indirme/kurulumda İSTEDİĞİ istemci tanımı.
        s.ClientApplicationID = "DALSARIX PC Optimizer";
        return s;
    }

    public IReadOnlyList<DriverUpdate> Search()
    {
        dynamic session = NewSession();
        dynamic searcher = session.CreateUpdateSearcher();
        dynamic result = searcher.Search(Criteria);
        var list = new List<DriverUpdate>();

        int count = result.Updates.Count;
        for (int i = 0; i < count; i++)
        {
            dynamic u = result.Updates.Item(i);
            DateTime? drvDate = null;
            // A missing date, or one that is not a DateTime, leaves drvDate null instead of
            // dropping the update.
            try { drvDate = (DateTime)u.DriverVerDate; }
            catch (Exception ex) when (ex is InvalidCastException || ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
            string uid = (string)u.Identity.UpdateID;
            list.Add(new DriverUpdate(uid, (string)u.Title,
                Safe(() => (string)u.DriverManufacturer),
                Safe(() => (string)u.DriverClass),
                drvDate));
        }
        return list;
    }

    public IReadOnlyList<DriverItemResult> Install(IReadOnlyList<DriverUpdate> updates, out bool rebootRequired)
    {
        // These checks run before any session exists, so a refused install never touches Windows
        // Update.
        PackageSafety.RequireUnpackaged();
        RiskyFeatures.Require("driver-install");
        UserAgreement.RequireAccepted();
        dynamic session = NewSession();
        dynamic searcher = session.CreateUpdateSearcher();
        // Searches again rather than trusting the caller's list, since offers may change between
        // listing and installing.
        dynamic result = searcher.Search(Criteria);

        // Install only the intersection of requested + current. A vanished update
        // degrades gracefully to NO_LONGER_OFFERED instead of failing the batch.
        dynamic coll = Activator.CreateInstance(
            Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")
            ?? throw new InvalidOperationException("UpdateColl bulunamadı"))!;
        // Case is ignored so an ID still matches if its letter case differs between searches.
        var wanted = new HashSet<string>(updates.Select(u => u.UpdateId), StringComparer.OrdinalIgnoreCase);
        int fc = result.Updates.Count;
        for (int i = 0; i < fc; i++)
        {
            dynamic u = result.Updates.Item(i);
            if (wanted.Contains((string)u.Identity.UpdateID))
            {
                // Henüz kabul edilmemişse EULA'yı kabul et.
                if (!(bool)u.EulaAccepted) u.AcceptEula();
                coll.Add(u);
            }
        }

        var results = new List<DriverItemResult>();
        // Set before the early return because an out parameter must be assigned on every path.
        rebootRequired = false;
        if (coll.Count == 0)
        {
            // Reached only when none of the requested IDs is still offered.
            foreach (var u in updates)
                results.Add(new DriverItemResult(u.UpdateId, u.Title, "NO_LONGER_OFFERED"));
            return results;
        }

        // Yalnız Microsoft'un sunduğu indirme + kurulum akışı kullanılır.
        dynamic dl = session.CreateUpdateDownloader();
        dl.Updates = coll;
        // Installation works on downloaded content, so the download comes first.
        dl.Download();

        dynamic installer = session.CreateUpdateInstaller();
        installer.Updates = coll;
        dynamic instRes = installer.Install();
        rebootRequired = (bool)instRes.RebootRequired;

        for (int i = 0; i < coll.Count; i++)
        {
            dynamic u = coll.Item(i);
            // Result i belongs to the update at index i of coll, so both must keep the same order.
            int rc = instRes.GetUpdateResult(i).ResultCode;
            // Codes follow the Windows Update OperationResultCode values; 0, 1 and any other code
            // read as NOT_STARTED.
            string outcome = rc switch { 2 => "INSTALLED", 3 => "INSTALLED_WITH_ERRORS", 4 => "FAILED", 5 => "ABORTED", _ => "NOT_STARTED" };
            results.Add(new DriverItemResult((string)u.Identity.UpdateID,
                (string)u.Title, outcome));
        }
        // A requested update that is no longer offered still gets its own result.
        foreach (var u in updates)
            if (!results.Any(r => string.Equals(r.UpdateId, u.UpdateId, StringComparison.OrdinalIgnoreCase)))
                results.Add(new DriverItemResult(u.UpdateId, u.Title, "NO_LONGER_OFFERED"));
        return results;
    }

    /// <summary>
    /// İsteğe bağlı bir alanı okur; alan yoksa ya da boşsa boş metin döner.
    /// </summary>
    static string Safe(Func<string> read)
    {
        try { return read() ?? ""; }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { return ""; }
    }
}
