using System.IO;
using System.Linq;
using System.Management;

namespace PCOptimizer;


internal record PlanRun(string Mode, PlanProof[] Proofs, bool Cancelled = false, bool Critical = false, string[]? Notes = null, string[]? Info = null)
{
    internal int RollbackFailedCount => Proofs.Count(x => x.State == "RollbackFailed");
    internal string Summary()
        => Words.T("İşlem sonucu: ", "Result: ")
         + Proofs.Count(x => x.State == "AppliedVerified") + Words.T(" uygulandı; ", " applied; ")
         + Proofs.Count(x => x.State.StartsWith("Skipped", System.StringComparison.Ordinal)) + Words.T(" atlandı. ", " skipped. ")
         + (RollbackFailedCount > 0 ? Words.T("GERİ ALINAMADI: " + RollbackFailedCount + " ayar yarım kaldı. ", "NOT RESTORED: " + RollbackFailedCount + " setting(s) left half-changed. ") : "")
         + (Critical ? Words.T("KRİTİK: yeni işlemler durduruldu; son durumun incelenmesi gerekli.", "CRITICAL: further changes stopped; final state requires review.") : "")
         + "\r\n" + (Critical || !Proofs.All(x => x.State != "AppliedVerified") ? "" : Words.T("Kalıcı uygulanan değişiklik yok.", "No persistent applied changes."))
         + ((Notes != null && Notes.Length > 0) ? "\r\n" + string.Join("\r\n", Notes) : "")
         + ((Info != null && Info.Length > 0) ? "\r\n" + string.Join("\r\n", Info) : "")
         + "\r\n" + Words.T("FPS artışı ölçülmedi. Şifreli temizlik yedeği korunur; net disk alanı kazancı iddia edilmez.", "No FPS gain measured. Encrypted cleanup backups retained; no net disk-space gain claimed.");
}

internal sealed class PlanSkippedException : IOException
{
    internal CleanupIssue? Issue { get; }
    internal PlanSkippedException(string message) : base(message) { }
    internal PlanSkippedException(CleanupIssue issue) : base(issue.Code) { Issue = issue; }
}

internal sealed class PlanPreconditionException : IOException
{
    public PlanPreconditionException(string reason) : base(reason)
    {
    }
}
