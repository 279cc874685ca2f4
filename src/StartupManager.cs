/*
 * Finds a short allowlist of per-user startup registry entries and checks that each one launches
 * an executable on a local fixed drive, signed by the publisher expected for that name. Candidates
 * filters the store's names through AllowedName and Verified. DisableVerified runs gate checks and
 * then calls Disable, which writes a Prepared JSON backup, deletes the value and then marks the
 * backup Applied, rolling back if anything fails. Restore writes backed-up entries back only when
 * the machine, SID, name, file name and value kind all match and no value is present, then renames
 * the backup. RestoreWithReasons and RestoreVerifiedOrThrow compare the resulting value with the
 * expected entry and either report the outcome or throw.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace PCOptimizer;
static class StartupManager
{
    /// <summary>
    /// Matching ignores case, and Edge entries match by prefix, so any suffix after
    /// "MicrosoftEdgeAutoLaunch_" passes.
    /// </summary>
    internal static bool AllowedName(string n)=>n.Equals("Steam",StringComparison.OrdinalIgnoreCase)||n.Equals("EADM",StringComparison.OrdinalIgnoreCase)||n.Equals("RiotClient",StringComparison.OrdinalIgnoreCase)||n.StartsWith("MicrosoftEdgeAutoLaunch_",StringComparison.OrdinalIgnoreCase);
    internal static List<StartupEntry> Candidates()
    {
        var result=new List<StartupEntry>();
        var registry=new RegistryStartupStore();
        foreach(var name in registry.Names().Where(AllowedName))
        {
            // An exception while reading or verifying one value drops only that entry, and the
            // loop goes on to the next name.
            try{var entry=registry.Read(name);if(entry!=null&&Verified(entry))result.Add(entry);}catch{}
        }
        return result;
    }
    [DllImport("shell32.dll",EntryPoint="CommandLineToArgvW",SetLastError=true)]
    static extern nint CommandLineToArgvW(
        [MarshalAs(UnmanagedType.LPWStr)]string command,out int count);
    [DllImport("kernel32.dll",EntryPoint="LocalFree")]
    static extern nint LocalFree(nint ptr);
    internal static bool Verified(StartupEntry entry)
    {
        // The 260-character limit is checked both before and after expansion, so a short value
        // that expands past the limit is still refused.
        if(string.IsNullOrWhiteSpace(entry.Command)||entry.Command.Length>260)return false;
        // Only ExpandString values get environment variables expanded; a plain String value keeps
        // any %VAR% text literally.
        var expanded=entry.Kind==RegistryValueKind.ExpandString?Environment.ExpandEnvironmentVariables(entry.Command):entry.Command;
        if(expanded.Length>260)return false;
        // The command is split the way the shell splits a command line, and only argv[0], the
        // executable, is used. The returned block is released with LocalFree in the finally below,
        // even if reading the pointer throws.
        var argv=CommandLineToArgvW(expanded,out var count);
        if(argv==IntPtr.Zero||count<1)return false;
        string path;
        try{path=Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv))!;}
        finally{LocalFree(argv);}
        if(string.IsNullOrWhiteSpace(path)||!LocalPathPolicy.ExistingLocalFile(path,null,null,null))return false;
        var full=Path.GetFullPath(path);
        var root=Path.GetPathRoot(full);
        // Paths whose root drive is not Fixed are refused.
        if(root==null||new DriveInfo(root).DriveType!=DriveType.Fixed)return false;
        var fileName=Path.GetFileName(full);
        // Each allowed name accepts exactly one file name and a fixed set of publisher names. For
        // example, "Steam" pointing at steam.exe expects a Valve subject, but "Steam" pointing at
        // any other exe yields null and fails below.
        var expected=entry.Name.Equals("Steam",StringComparison.OrdinalIgnoreCase)&&fileName.Equals("steam.exe",StringComparison.OrdinalIgnoreCase)?new[]{"Valve Corp.","Valve Corporation"}:
            entry.Name.Equals("EADM",StringComparison.OrdinalIgnoreCase)&&fileName.Equals("EADesktop.exe",StringComparison.OrdinalIgnoreCase)?new[]{"Electronic Arts, Inc.","Electronic Arts Inc."}:
            entry.Name.Equals("RiotClient",StringComparison.OrdinalIgnoreCase)&&fileName.Equals("RiotClientServices.exe",StringComparison.OrdinalIgnoreCase)?new[]{"Riot Games, Inc.","Riot Games, Inc"}:
            entry.Name.StartsWith("MicrosoftEdgeAutoLaunch_",StringComparison.OrdinalIgnoreCase)&&fileName.Equals("msedge.exe",StringComparison.OrdinalIgnoreCase)?new[]{"Microsoft Corporation"}:null;
        if(expected==null)return false;
        // The signature must be valid before the certificate subject is read, so a matching
        // subject alone never passes.
        if(!Authenticode.Valid(full))return false;
        using var certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(full));
        var subject=certificate.GetNameInfo(X509NameType.SimpleName,false);
        // The signer's simple name is compared with the expected list, ignoring case.
        return expected.Contains(subject,StringComparer.OrdinalIgnoreCase);
    }
    internal static bool LegacyBackupsExist()
    {
        var local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Checks for settings.json under the V2 and V3 folders and for state-v4.json under V4, all
        // inside local application data.
        return new[]{"V2","V3","V4"}.Any(v=>File.Exists(Path.Combine(local,"PC-Optimizer-TR-"+v,"backups",v=="V4"?"state-v4.json":"settings.json")));
    }
    internal static string DisableVerified(StartupEntry entry)
    {
        UserAgreement.RequireAccepted();
        if(!new NativeWindowsSettings().PhysicalAcceptance)return Words.T("Atlandı: fiziksel Windows uygulama/geri alma kabulü eksik.","Skipped: physical Windows apply/restore acceptance missing.");
        // Pending work in any of these other journals blocks the change before the registry is
        // touched.
        if(ProfileJournal.Pending()>0||GpuOperationStore.PendingCount()>0||PhysicalGpuValidation.PendingRuns().Length>0||(!OptimizationPlan.InExecution&&OptimizationPlan.Pending()>0||ReversibleCleanup.Pending()>0))return "Atlandı: önce yarım GPU doğrulamasını kurtarın.";
        if(LegacyBackupsExist())return "Atlandı: önceki sürüm yedeği var: "+entry.Name;
        if(!Verified(entry))return "Atlandı: uygulama kimliği artık doğrulanamıyor: "+entry.Name;
        // Uses the live registry store and the shared backup folder, tagged with this machine name
        // and the current SID.
        return Disable(new RegistryStartupStore(),Folder,entry,Environment.MachineName,Engine.Sid());
    }
    internal static readonly string Folder=Path.Combine(Engine.Root,"startup-backups");
    /// <summary>
    /// The file name is the SHA-256 of the upper-cased name as 64 hex characters. Names that differ
    /// only in case therefore share one backup, and path characters in a name cannot leave the
    /// folder.
    /// </summary>
    internal static string BackupPath(string folder,string name) { var digest = SHA256.HashData(Encoding.UTF8.GetBytes(name.ToUpperInvariant())); var slug = Convert.ToHexString(digest); return Path.Combine(folder, slug + ".json"); }
    static void Save(string file,StartupBackup backup,bool replace)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writes to a uniquely named temp file with write-through and a flush to disk, then moves
        // it into place, so the target is never half-written. The finally deletes the temp file if
        // the move did not happen. With replace false, the move throws if the target already
        // exists.
        var temporary=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){JsonSerializer.Serialize(stream,backup);stream.Flush(true);}File.Move(temporary,file,replace);}
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    internal static string Disable(IStartupStore store,string folder,StartupEntry entry,string machine,string sid)
    {
        UserAgreement.RequireAccepted();
        if(!AllowedName(entry.Name))return"Atlandı: izin listesi dışı.";
        // Re-reading guards against the value changing after it was listed; any difference skips
        // the entry.
        if(store.Read(entry.Name)!=entry)return"Atlandı: başlangıç girdisi değişmiş.";
        // An existing backup means an earlier disable has not been restored, and going on would
        // overwrite that copy.
        var file=BackupPath(folder,entry.Name);if(File.Exists(file))return"Atlandı: bu öğenin bekleyen yedeği var.";
        var pending=new StartupBackup(machine,sid,entry,"Prepared",DateTimeOffset.UtcNow.ToString("O"));
        // The Prepared backup is saved before any registry change, so a crash between the delete
        // and the Applied update still leaves a copy.
        Save(file,pending,false);
        // If the value changed after the backup was written, nothing is deleted and the Prepared
        // file is kept.
        if(store.Read(entry.Name)!=entry)return"Atlandı: başlangıç girdisi değişti; hazırlık yedeği korundu.";
        // The delete counts as done only once a read returns null. The same record is then saved
        // as Applied, replacing the Prepared file.
        try{store.Delete(entry.Name);if(store.Read(entry.Name)!=null)throw new IOException("Başlangıç girdisi kaldırılamadı.");Save(file,pending with{State="Applied"},true);
            // On failure, RollbackGuard gets the expected JSON, a reader for the current value and
            // an undo that writes the entry back only if it is missing. The backup file is then
            // archived, attached to the original exception, and that exception is rethrown.
            return"Uygulandı: "+entry.Name;}catch(Exception original){RollbackGuard.Attempt("Startup/"+entry.Name,"RollbackHintStartup",JsonSerializer.Serialize(entry),()=>JsonSerializer.Serialize(store.Read(entry.Name)),()=>{if(store.Read(entry.Name)==null)store.Write(entry);},original);
                RollbackGuard.Attach(original,RollbackGuard.ArchiveBackup(file,null));throw;}
    }
    internal static bool RestoreStep(List<string> results,string label,Func<IEnumerable<string>> step)
    {
        // Returns true when the step threw, recording a failure line instead of letting the
        // exception escape.
        try{results.AddRange(step());return false;}catch(Exception e){results.Add("Başarısız: "+label+": "+e.Message);return true;}
    }
    internal static string SummarizeRestore(IEnumerable<string> details,bool failure)
    {
        var lines=details.ToList();
        // Skipped and failed lines are counted by their Turkish prefixes, using ordinal
        // comparison.
        int skipped=lines.Count(x=>x.StartsWith("Atlandı",StringComparison.Ordinal));
        int failed=lines.Count(x=>x.StartsWith("Başarısız",StringComparison.Ordinal));
        bool hasProblems=failure||skipped>0||failed>0;
        // With failure true and no failed lines, the summary adds "(hata bildirildi)". With no
        // problems, only the results header and the lines appear.
        return (hasProblems?"Kısmi işlem\r\n":"Geri alma sonuçları\r\n")+(hasProblems?("Özet: "+skipped+" atlandı, "+failed+" başarısız"+(failure&&failed==0?" (hata bildirildi)":"")+". Atlanan öğeler geri gelmemiş olabilir.\r\n"):"")+string.Join("\r\n",lines);
    }
    internal static List<string> Restore(IStartupStore store,string folder,string machine,string sid,string? onlyName=null)
    {
        var results=new List<string>();if(!Directory.Exists(folder))return results;
        // When onlyName is set, only the file whose path equals that name's backup path is
        // processed.
        foreach(var file in Directory.EnumerateFiles(folder,"*.json").Where(f=>onlyName==null||string.Equals(f,BackupPath(folder,onlyName),StringComparison.OrdinalIgnoreCase)))
        {try{
            var backup=JsonSerializer.Deserialize<StartupBackup>(File.ReadAllText(file))??throw new InvalidDataException("Boş başlangıç yedeği.");
            // In a bulk restore, a matching Prepared backup is never written back. It only adds a
            // skip line, worded by whether the value already exists.
            if(onlyName==null&&backup.State=="Prepared"&&backup.Machine==machine&&backup.Sid==sid&&AllowedName(backup.Entry.Name)&&Path.GetFileName(file)==Path.GetFileName(BackupPath(folder,backup.Entry.Name))){results.Add(store.Read(backup.Entry.Name)!=null?"Atlandı: "+backup.Entry.Name+": yarım kalmış (Prepared) yedek var ama girdi kayıt defterinde zaten mevcut; Bekleyen kurtarma: Hazırlık Yedeklerini İncele ve Değişmemiş Hazırlıkları Arşivle ile yedeği kapatın.":"Atlandı: "+backup.Entry.Name+": yarım kalmış (Prepared) başlangıç yedeği toplu geri almada geri yazılmaz; Geçmiş ekranında bu girdi için Geri al kullanın.");continue;}
            // Accepts Applied backups, and Prepared ones only for a single-name restore. The file
            // name must equal the hash of the stored name, and the kind must be String or
            // ExpandString.
            if(backup.Machine!=machine||backup.Sid!=sid||!AllowedName(backup.Entry.Name)||(backup.State!="Applied"&&(backup.State!="Prepared"||onlyName==null))||Path.GetFileName(file)!=Path.GetFileName(BackupPath(folder,backup.Entry.Name))||backup.Entry.Kind is not(RegistryValueKind.String or RegistryValueKind.ExpandString)){results.Add("Atlandı: doğrulanamayan veya tamamlanmamış başlangıç yedeği.");continue;}
            // An existing value is never overwritten.
            if(store.Read(backup.Entry.Name)!=null){results.Add("Atlandı: kullanıcı başlangıç girdisi mevcut: "+backup.Entry.Name);continue;}
            store.Write(backup.Entry);
            // The read-back must equal the backup entry; otherwise the throw lands in the catch
            // below and the backup file stays in place.
            if(store.Read(backup.Entry.Name)!=backup.Entry)throw new IOException("Geri alma doğrulanamadı.");
            // The unique suffix takes the file out of the *.json pattern, so it is not restored
            // again and the name is free for a later disable.
            File.Move(file,file+".restored-"+Guid.NewGuid().ToString("N"));results.Add("Geri alındı: "+backup.Entry.Name);
        }catch(Exception e){results.Add("Başarısız: başlangıç geri alma: "+e.Message);}}
        return results;
    }
    internal static (bool ok,string reason) RestoreWithReasons(IStartupStore store,string folder,string machine,string sid,StartupEntry entry)
    {
        List<string> restore;Exception? restoreException=null;
        try{restore=Restore(store,folder,machine,sid,entry.Name);}catch(Exception restoreError){restore=new();restoreException=restoreError;}
        string currentJson;
        try{currentJson=JsonSerializer.Serialize(store.Read(entry.Name));}
        catch(Exception readError){currentJson="UNREADABLE ("+readError.GetType().Name+")";restoreException??=readError;}
        // Success depends only on the current value serializing the same as the expected entry, so
        // a value already present and equal counts as ok even if Restore skipped it.
        if(currentJson==JsonSerializer.Serialize(entry))return(true,"");
        var reason=string.Join(" | ",restore.Concat(restoreException==null?Array.Empty<string>():new[]{RollbackNotice.Describe(restoreException)}));
        // An empty reason means no backup file matched and no error was raised.
        return(false,reason.Length>0?reason:"Geri alınacak başlangıç yedeği bulunamadı / No startup backup found to restore.");
    }
    internal static void RestoreVerifiedOrThrow(IStartupStore store,string folder,string machine,string sid,StartupEntry entry)
    {
        var (ok,reason)=RestoreWithReasons(store,folder,machine,sid,entry); if(ok)return;
        string currentJson;
        try{currentJson=JsonSerializer.Serialize(store.Read(entry.Name));}
        catch(Exception readError){currentJson="UNREADABLE ("+readError.GetType().Name+")";}
        string expectedJson=JsonSerializer.Serialize(entry),label="Startup/"+entry.Name;
        var finalError=new IOException("Startup undo could not bring the value back: "+reason);
        var notice=RollbackNotice.Record(label,expectedJson,currentJson,null,finalError);
        // The thrown exception carries the label, hint key, expected and current JSON, and the
        // recorded notice.
        throw new RollbackFailedException(label,"RollbackHintStartup",expectedJson,currentJson,new IOException("Undo requested for startup entry "+entry.Name),finalError,notice);
    }
}
static class Authenticode
{
    /// <summary>
    /// Sequential layout lets these structs be marshaled field by field in order; the Size fields
    /// are set from the marshaled size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct TrustData { public uint Size; public nint PolicyCallback; public nint SipCallback; public uint UIChoice; public uint RevocationChecks; public uint UnionChoice; public nint FileInfo; public uint StateAction; public nint StateData; public nint UrlReference; public uint ProvFlags; public uint UIContext; public nint SignatureSettings; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public nint File; public nint Subject; }
    [DllImport("wintrust.dll",EntryPoint="WinVerifyTrust",ExactSpelling=true,CharSet=CharSet.Unicode)] private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
    internal static bool Valid(string path)
    {
        var file=new TrustFile{Size=(uint)Marshal.SizeOf<TrustFile>(),Path=path}; var pFile=Marshal.AllocCoTaskMem(Marshal.SizeOf(file));
        // Only a zero result from WinVerifyTrust counts as a valid signature; any other value
        // returns false.
        try { Marshal.StructureToPtr(file,pFile,false); var trust=new TrustData{Size=(uint)Marshal.SizeOf(typeof(TrustData)),UIChoice=2,RevocationChecks=0,UnionChoice=1,FileInfo=pFile,ProvFlags=0x1000}; var action=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); return WinVerifyTrust(new IntPtr(-1),ref action,ref trust)==0; }
        finally { Marshal.DestroyStructure<TrustFile>(pFile); Marshal.FreeCoTaskMem(pFile); }
    }
}
