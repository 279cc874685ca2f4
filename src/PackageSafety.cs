/*
 * Detects whether the process has a package identity and, when it does, blocks real system changes
 * and limits the commands that may run. It writes JSON reports for a policy check and for a probe
 * that tests data protection, registry, cleanup and journal writes only against fixtures under a
 * per-run folder and registry key. PendingRecovery checks leftover Game Mode, power-plan and
 * startup backups. A backup is archived only when the machine, user SID and recorded fields match
 * and the live setting still equals the saved previous value; otherwise it is kept and a message
 * says why.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
namespace PCOptimizer;
internal static class PackageSafety {
    internal const string DevelopmentFolder = "PCOptimizerPro.MSIX.Development";
    internal const string ProbeKey = @"Software\valriNix\PCOptimizerMsixProbe";
    /// <summary>
    /// Computed once, at type initialization. Null means unpackaged. The uncertain marker also
    /// counts as non-null, so Restricted is true whenever any package status came back, even if the
    /// name could not be read.
    /// </summary>
    internal static readonly string? PackageFullName = ReadIdentity();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length, StringBuilder? name);
    internal static bool Restricted => PackageFullName != null;
    internal static string LocalRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DevelopmentFolder);
    /// <summary>
    /// Only status 15700 counts as unpackaged; every other status, including failures, is treated
    /// as packaged, so doubt leads to restriction.
    /// </summary>
    internal static bool IsPackagedStatus(int status) => status != 15700;
    /// <summary>
    /// The first call passes a null buffer to learn the length. Only status 122 with a length from
    /// 1 to 32768 goes on to the second call. Any other result or any exception returns the
    /// uncertain marker rather than null, which keeps Restricted true.
    /// </summary>
    private static string? ReadIdentity(){ try{uint length=0;int status=GetCurrentPackageFullName(ref length,null);if(!IsPackagedStatus(status))return null;if(status!=122||length==0||length>32768)return "IDENTITY_QUERY_UNCERTAIN";var builder=new StringBuilder((int)length);return GetCurrentPackageFullName(ref length,builder)==0?builder.ToString():"IDENTITY_QUERY_UNCERTAIN";}catch{return "IDENTITY_QUERY_UNCERTAIN";}}
    internal static void RequireUnpackaged(){ if(Restricted) throw new NotSupportedException("MSIX development: real system/driver changes and restore are disabled pending installed-package validation."); }
    /// <summary>
    /// The match is ordinal and case-sensitive against this fixed list, so "--MSIX-Probe" is
    /// rejected.
    /// </summary>
    internal static bool AllowedPackagedCommand(string command)=>new[]{"--msix-probe","--msix-policy-check","--physical-probe","--gpu-json","--gpu-setting-read","--telemetry-read","--inventory","--verify-authenticode"}.Contains(command,StringComparer.Ordinal);
    /// <summary>
    /// The package name itself is reduced to "PRESENT" in the report. The method returns 2 when
    /// restricted and 0 otherwise.
    /// </summary>
    internal static int PolicyCheck(string path){File.WriteAllText(path,JsonSerializer.Serialize(new{Boundary="CONTEXT_DETECTION_ONLY_NO_WRITES_OR_PACKAGE_ACCEPTANCE",Identity=PackageFullName==null?null:"PRESENT",Restricted,DevelopmentFolder},new JsonSerializerOptions{WriteIndented=true}));return Restricted?2:0;}
    internal static int Probe(string path) {
        // Requires a confirmed identity: the unpackaged and uncertain-marker cases return 2 before
        // any folder or registry key is created.
        if(!Restricted||PackageFullName=="IDENTITY_QUERY_UNCERTAIN"){File.WriteAllText(path,JsonSerializer.Serialize(new{Result="SKIP_NOT_RUNNING_WITH_CONFIRMED_PACKAGE_IDENTITY",Reason="No registry/file fixture changes were made"}));return 2;}
        var tests=new List<object>();var failed=false;
        // A fresh GUID in "N" form names both the fixture folder and the registry subkey, so
        // separate runs never share fixtures.
        var id=Guid.NewGuid().ToString("N");var root=Path.Combine(LocalRoot,"AuditFixtures",id);var key=$@"{ProbeKey}\{id}";
        Directory.CreateDirectory(root);SafeCleanup.ValidateRoot(root);
        // Each test records a pass, or a fail with only the exception type name. Any failure sets
        // failed, but the later tests still run.
        void Test(string name,Action action){try{action();tests.Add(new{Name=name,Result="PASS_PACKAGED_FIXTURE_ONLY"});}catch(Exception ex){failed=true;tests.Add(new{Name=name,Result="FAIL",Type=ex.GetType().Name});}}
        Test("actual package identity",()=>{if(PackageFullName==null)throw new InvalidOperationException();});
        Test("DPAPI persisted same-user decrypt",()=>{var plain=Encoding.UTF8.GetBytes("MSIX fixture only");var protectedData=LocalDataProtection.Protect(plain);var target=Path.Combine(root,"fixture.dpapi");File.WriteAllBytes(target,protectedData);if(!LocalDataProtection.Unprotect(File.ReadAllBytes(target)).SequenceEqual(plain))throw new CryptographicException();});
        // Writes 1 and then 0, reading each value back. Any value already present under the new
        // key counts as a collision and fails the test.
        Test("registry synthetic apply-readback-restore",()=>{using(var created=Registry.CurrentUser.CreateSubKey(key,true)){if(created.GetValueNames().Length!=0)throw new IOException("Fixture collision");created.SetValue("State",0,RegistryValueKind.DWord);created.SetValue("State",1,RegistryValueKind.DWord);if((int)created.GetValue("State")!=1)throw new IOException();created.SetValue("State",0,RegistryValueKind.DWord);if((int)created.GetValue("State")!=0)throw new IOException();}});
        // The file is backdated 20 days. Single throws unless Preview returns exactly one item.
        // The test then requires the status "Quarantined", a verified restore and the original
        // text back in place.
        Test("real cleanup fixture backup and restore",()=>{var target=Path.Combine(root,"sample.tmp");File.WriteAllText(target,"MSIX fixture only");File.SetLastWriteTimeUtc(target,DateTime.UtcNow.AddDays(-20));var item=ReversibleCleanup.Preview(root,DateTime.UtcNow,7).Single();var cleanup=new ReversibleCleanup(Path.Combine(root,"Recovery"),Environment.MachineName,Engine.Sid());var proof=cleanup.Apply(root,item,DateTime.UtcNow,7);if(proof.Status!="Quarantined"||!cleanup.Restore(proof.Id).RestoreVerified||File.ReadAllText(target)!="MSIX fixture only")throw new IOException();});
        Test("journal atomic write and readback",()=>{var target=Path.Combine(root,"journal.json");PhysicalGpuValidation.Save(target,new{Id=id,State="RestoredVerified",Custody="SYNTHETIC_ONLY"});using var document=JsonDocument.Parse(File.ReadAllText(target));if(document.RootElement.GetProperty("State").GetString()!="RestoredVerified")throw new IOException();});
        // The marker is written whatever the test results were, and nothing here removes it.
        File.WriteAllText(Path.Combine(root,"retention-marker.txt"),"Synthetic retention marker; independently observe before/after package uninstall. Not proof by itself.");
        // The root path goes through DataPaths.Mask before it is reported. The method returns 1 if
        // any test failed and 0 otherwise.
        File.WriteAllText(path,JsonSerializer.Serialize(new{Result=failed?"FAIL":"PASS_SCOPED_NOT_HOST_VISIBILITY_OR_UNINSTALL_PROOF",ProbeId=id,Identity=PackageFullName,FileRoot=DataPaths.Mask(root),RegistryRoot=@"HKEY_CURRENT_USER\"+key,Tests=tests,AppExecutionAlias="REQUIRES_UNPACKAGED_OBSERVER",Uninstall="NOT_TESTED_BY_THIS_PROCESS",Driver="NOT_TOUCHED",Firmware="NOT_RUN"},new JsonSerializerOptions{WriteIndented=true}));
        return failed?1:0;
    }
}
internal static class PendingRecovery {
    /// <summary>
    /// When archiving, the file is renamed with a ".reviewed-" suffix plus a new GUID rather than
    /// deleted, so no earlier archive is overwritten.
    /// </summary>
    private static string Archive(string file,bool archive){
        if(!archive)return "Önceki değer zaten yerinde; istenirse yedek arşivlenebilir.";
        File.Move(file,file+".reviewed-"+Guid.NewGuid().ToString("N"));
        return "Önceki değer yerinde; yedek korunarak arşivlendi.";
    }
    /// <summary>
    /// A missing file returns a message early; a backup that deserializes to null throws, and
    /// Inspect catches that.
    /// </summary>
    internal static string ReviewGame(IGameStore store,string path,string machine,string sid,bool archive=true){
        if(!File.Exists(path))return "Game Mode: hazırlık yedeği yok.";
        var backup=JsonSerializer.Deserialize<GameBackup>(File.ReadAllText(path))??throw new InvalidDataException("Game Mode yedeği boş.");
        // Only a backup recording Applied 1, Existed true and Previous 0 for this machine and SID
        // is accepted; anything else is left untouched.
        if(backup.Machine!=machine || backup.Sid!=sid || backup.Applied!=1 || !backup.Existed || backup.Previous!=0)
            return "Game Mode: yedek veya kimlik doğrulanamadı; korundu.";
        // A prepared backup is archived only when the store reports ok equal to Existed and the
        // value equal to Previous, which here means true and 0.
        if(backup.State=="Prepared"){ var(ok,value)=store.Read();
            return ok==backup.Existed && value==backup.Previous ? "Game Mode: "+Archive(path,archive) :
                "Game Mode: mevcut değer önceki değerle eşleşmiyor; kaynak belirsiz, ayar ve yedek korundu.";}
        return backup.State=="Applied"?"Game Mode: uygulanmış yedek; normal Geri Al kullanılabilir."
            :"Game Mode: eski/belirsiz biçim; yedek korundu.";
    }
    internal static string ReviewStartup(IStartupStore store,string path,string folder,string machine,string sid,bool archive=true){
        // There is no existence check here: a missing path throws. Inspect passes only enumerated
        // files.
        var backup=JsonSerializer.Deserialize<StartupBackup>(File.ReadAllText(path))??throw new InvalidDataException("Başlangıç yedeği boş.");
        // Accepts only string or expand-string entries. The file name must equal, ignoring case,
        // the name BackupPath builds for the entry, so a backup stored under another entry's name
        // is rejected.
        if(backup.Machine!=machine || backup.Sid!=sid || !StartupManager.AllowedName(backup.Entry.Name)
            || backup.Entry.Kind is not (RegistryValueKind.ExpandString or RegistryValueKind.String)
            || !string.Equals(Path.GetFileName(path),Path.GetFileName(StartupManager.BackupPath(folder,backup.Entry.Name)),StringComparison.OrdinalIgnoreCase))
            return "Başlangıç: yedek kimliği doğrulanamadı; korundu.";
        // Archives only when the store's current entry for that name equals the saved entry under
        // the entry type's == operator.
        if(backup.State=="Prepared")
            return store.Read(backup.Entry.Name)==backup.Entry
                ? "Başlangıç "+backup.Entry.Name+": "+Archive(path,archive)
                : "Başlangıç "+backup.Entry.Name+": mevcut değer önceki değerle eşleşmiyor; kaynak belirsiz, ayar ve yedek korundu.";
        return backup.State=="Applied"
            ? "Başlangıç "+backup.Entry.Name+": uygulanmış yedek; normal Geri Al kullanılabilir."
            : "Başlangıç: durum belirsiz; yedek korundu.";
    }
    internal static string ReviewPower(Func<Guid> read,string path,string machine,string sid,bool archive=true){
        if(!File.Exists(path))return "Güç planı: hazırlık yedeği yok.";
        var backup=JsonSerializer.Deserialize<PowerPlan.PowerBackup>(File.ReadAllText(path))??throw new InvalidDataException("Güç planı yedeği boş.");
        // Rejects an empty previous-plan GUID and any applied plan other than
        // AcceptedPowerPlan.Target.
        if(backup.Machine!=machine || backup.Sid!=sid || backup.Previous==Guid.Empty || backup.Applied!=AcceptedPowerPlan.Target)
            return "Güç planı: yedek veya kimlik doğrulanamadı; korundu.";
        if(backup.State=="Prepared")
            return read()==backup.Previous ? "Güç planı: "+Archive(path,archive) :
                "Güç planı: mevcut plan önceki planla eşleşmiyor; kaynak belirsiz, ayar ve yedek korundu.";
        return backup.State=="Applied"?
            "Güç planı: uygulanmış yedek; normal Geri Al kullanılabilir."
            :"Güç planı: durum belirsiz; yedek korundu.";
    }
    /// <summary>
    /// archiveMatching is passed to every review. Each review sits in its own try, so one failing
    /// backup adds an error line and the rest still run.
    /// </summary>
    internal static string Inspect(bool archiveMatching){
        var machine=Environment.MachineName; var sid=Engine.Sid(); var results=new List<string>();
        try{results.Add(ReviewGame(new RegistryGameStore(),Engine.BackupFile,machine,sid,archiveMatching));}
        catch(Exception exception){results.Add("Game Mode inceleme hatası: "+exception.Message);}
        try{results.Add(ReviewPower(PowerPlan.Active,PowerPlan.BackupFile,machine,sid,archiveMatching));}
        catch(Exception exception){results.Add("Güç planı inceleme hatası: "+exception.Message);}
        // Each .json file in the folder is reviewed separately; a missing folder adds no startup
        // lines.
        if(Directory.Exists(StartupManager.Folder))foreach(var file in Directory.EnumerateFiles(StartupManager.Folder,"*.json")){
            try{results.Add(ReviewStartup(new RegistryStartupStore(),file,StartupManager.Folder,machine,sid,archiveMatching));}
            catch(Exception exception){results.Add("Başlangıç inceleme hatası: "+exception.Message);}
        }
        // This closing notice is always appended, even when no backups were found.
        results.Add("Belirsiz kayıtlar için otomatik ayar değişikliği yapılmaz. Arşivlenen dosyalar silinmez.");
        return string.Join(Environment.NewLine,results);
    }
}
