/*
 * Positional record grouping run, machine, original-value and hash strings; instances compare by
 * value.
 */
namespace PCOptimizer;
/// <summary>
/// ImportedBeforeTestEvidence is false unless a caller passes it.
/// </summary>
internal record GlobalPowerRecoveryProof(string RunId, string Machine, string Sid, string OriginalValue, bool OriginalDefined, string DatabaseSha256, string ProfileIdentity, string AllPublicSettingsSha256, string OtherPublicSettingsSha256, bool ImportedBeforeTestEvidence=false);
