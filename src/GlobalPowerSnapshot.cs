/*
 * Positional record grouping one GPU setting state with hashes, counts, raw values, driver and
 * backup flag.
 */
namespace PCOptimizer
{
    internal record GlobalPowerSnapshot(GpuSettingState State,string AllSettingsSha256,string OtherSettingsSha256,int SettingCount,string ProfileIdentity,uint[] Values,string Driver,string DatabaseSha256,int EnumeratedSettings,bool EncryptedBackupVerified);
}
