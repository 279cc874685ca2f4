/*
 * Records for cleanup state, proof and preview, plus a storage budget that decides whether a
 * source of a given size fits both the stored-byte cap and the free-space floor.
 */
using System.Collections.Generic;
namespace PCOptimizer;
internal record CleanupRecord(string Id,string Machine,string Sid,string Root,string Source,long Bytes,long Modified,string Hash,string CipherHash,string Security,string State,string? Detail=null,CleanupIssue? Issue=null);
internal record CleanupProof(string Id,string Status,long Bytes,bool OriginalAbsent,bool BackupVerified,bool RestoreVerified=false,CleanupIssue? Issue=null);
internal record CleanupPreview(List<CleanItem> Items,List<CleanupDecision> Decisions);
internal sealed record CleanupStorageBudget(long MaximumStoredBytes=536_870_912L,long MinimumFreeBytes=536_870_912L){
	internal const long CipherAllowanceBytes=1_048_576L;
	/// <summary>
	/// Any negative input fails. Source is capped at 16 MiB and the free-space sum is bounded first
	/// so the additions cannot overflow. Example with the defaults: a 1 MiB source passes only when
	/// stored ≤ 510 MiB and available ≥ 514 MiB.
	/// </summary>
	internal bool Allows(long stored,long source,long available){
		return stored>=0 && source>=0 && available>=0 && MaximumStoredBytes>0
			&& MaximumStoredBytes<=536_870_912L && MinimumFreeBytes>=0
			&& source<=16_777_216L && MinimumFreeBytes<=long.MaxValue-source-CipherAllowanceBytes
			&& stored<=MaximumStoredBytes-source-CipherAllowanceBytes
			&& available>=MinimumFreeBytes+source+CipherAllowanceBytes;
	}
}
