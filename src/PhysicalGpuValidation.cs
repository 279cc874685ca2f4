/*
 * Runs a controlled test that changes one physical GPU setting for a short time. Probe reads a
 * vendor's current value and builds a conservative plan. ValidateRequest checks host, consent and
 * policy. Roundtrip applies the desired value through a GpuTransactionManager, reads it back, then
 * restores and verifies the original. Each run owns a GUID-named folder holding request.json,
 * result.json and a Transactions folder. PendingIn scans those folders for unfinished runs, and
 * Action can be called again in recovery mode to restore them. Action saves the result and writes
 * HTML and JSON reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using PCOptimizer.Presentation;

namespace PCOptimizer;
internal static class PhysicalGpuValidation
{
    /// <summary>
    /// Field order and sizes follow the Win32 SYSTEM_POWER_STATUS layout, so the marshalled struct
    /// lines up with what GetSystemPowerStatus fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
        private struct Power { internal byte Ac; internal byte Battery; internal byte Percent; internal byte Reserved; internal uint Life; internal uint Full; }
    /// <summary>
    /// Returns false on failure; EligibleHost treats that the same as not being on AC power.
    /// </summary>
    [DllImport("kernel32.dll")]
        private static extern bool GetSystemPowerStatus(out Power status);
           /// <summary>
           /// Each known status code goes through Words.T with a Turkish and an English text; any
           /// other code is returned unchanged.
           /// </summary>
           internal static string StatusText(string code) => code switch
    {
        "RestoredVerified" => Words.T("Uygulama ve eski duruma dönüş doğrulandı", "Apply and original-state restoration verified"),
        "RecoveredOriginalVerified" => Words.T("Kesilen işlemin eski durumu doğrulandı", "Interrupted operation original state verified"),
        "FailedOriginalConfirmed" => Words.T("Test başarısız; eski durum doğrulandı", "Test failed; original state confirmed"),
        "AbortedNoWrite" => Words.T("İşlem başlamadı; ayar değiştirilmedi", "Operation not started; no setting changed"),
        "CriticalNeedsReview" => Words.T("Kritik durum; yeni değişiklikler durduruldu", "Critical state; new changes blocked"),
        _ => code
    };
    /// <summary>
    /// PASS needs RestoredVerified, PHYSICAL_GPU evidence and all four flags true. A
    /// RestoredVerified result with MOCK_ONLY evidence falls through to UNVERIFIED, and so does
    /// RecoveredOriginalVerified, because neither is in the FAIL or SKIP lists.
    /// </summary>
    internal static string AcceptanceResult(PhysicalResult r)
        => r.Status == "RestoredVerified" && r.Evidence == "PHYSICAL_GPU" && r.Applied && r.AppliedReadback && r.Restored && r.RestoreReadback
            ? "PASS" : r.Status is "FailedOriginalConfirmed" or "CriticalNeedsReview" ? "FAIL" : r.Status == "AbortedNoWrite" ? "SKIP" : "UNVERIFIED";
    internal static void RecordTestEvent(PhysicalRequest request,PhysicalResult result)
    {
        // Results from another run, or with MOCK_ONLY evidence, are refused here, so they are
        // never stored as test events.
        if(request.RunId!=result.RunId||result.Evidence!="PHYSICAL_GPU") throw new InvalidDataException("Physical event evidence mismatch");
        using var stream=File.OpenRead(Application.ExecutablePath);
        // The record carries a SHA-256 hex digest of the running executable, so the stored outcome
        // is tied to the exact binary that produced it.
        var hash=Convert.ToHexString(SHA256.HashData(stream));
        // Each event gets a fresh id. The detail text states that no game or FPS was measured and
        // carries the run id.
        PrivacyStore.SaveTest(new(Guid.NewGuid().ToString("N"),"PhysicalGpuValidation",AcceptanceResult(result),DateTimeOffset.UtcNow.ToString("O"),"PHYSICAL_GPU_PROFILE_TEST_NO_GAME_OR_FPS; operation="+request.RunId,hash,request.SessionId));
    }
    /// <summary>
    /// Constant false, so the AMD branch in Probe always returns without plans, and ValidateRequest
    /// always throws for AMD plans.
    /// </summary>
    internal static bool AmdPhysicalValidationAvailable => false;
    /// <summary>
    /// Each access creates the folder if needed and passes it through SafeCleanup.ValidateRoot
    /// before returning it.
    /// </summary>
    internal static string Root { get { var p = Path.Combine(DataPaths.Folder("Backups"), "PhysicalGpuValidation"); Directory.CreateDirectory(p); SafeCleanup.ValidateRoot(p); return p; } }
    /// <summary>
    /// Only 32-hex-digit "N" GUIDs are accepted, so an id containing separators or dots is rejected
    /// before it reaches Path.Combine.
    /// </summary>
    internal static string RunFolder(string id) { if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid validation run ID"); var p = Path.Combine(Root, id); Directory.CreateDirectory(p); SafeCleanup.ValidateRoot(p); return p; }
    internal static void Save<T>(string path,T value)
    {
        // The temp name sits beside the target and is unique per call, so concurrent saves to the
        // same path never share a temp file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than reuse an existing file. WriteThrough plus Flush(true)
            // push the JSON to disk before the rename.
            using(var stream=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){ JsonSerializer.Serialize(stream,value); stream.Flush(true); }
            // Replacing the target by a move means readers see either the old file or the complete
            // new one, never a partial write.
            File.Move(tmp,path,true);
        }finally{ if(File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Refuses reparse points and files over 262144 bytes. JSON that deserializes to null also
    /// throws. A missing file throws from GetAttributes, and the callers' catch blocks depend on
    /// that.
    /// </summary>
    internal static T Load<T>(string path) { var info=new FileInfo(path); if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||info.Length>262144) throw new InvalidDataException("Unsafe validation record"); return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? throw new InvalidDataException("Validation record missing"); }
    /// <summary>
    /// Builds the path without creating it, so a machine that never ran a test gets an empty array
    /// instead of a new folder.
    /// </summary>
    internal static string[] PendingRuns() { var root=Path.Combine(DataPaths.Root,"Backups","PhysicalGpuValidation"); return Directory.Exists(root)?PendingIn(root):Array.Empty<string>(); }
    /// <summary>
    /// Lists at most 500 GUID-named run folders, one line each, joined with CRLF. A folder whose
    /// validation or result.json load throws is shown as CriticalNeedsReview.
    /// </summary>
    internal static string History() { var root=Path.Combine(DataPaths.Root,"Backups","PhysicalGpuValidation"); return Directory.Exists(root)?string.Join("\r\n",Directory.EnumerateDirectories(root).Where(p=>Guid.TryParseExact(Path.GetFileName(p),"N",out _)).Take(500).Select(p=>{ try { SafeCleanup.ValidateRoot(p); var r=Load<PhysicalResult>(Path.Combine(p,"result.json")); return $"{r.RunId} | {r.Evidence} | {r.Status} | "+Words.T("Uygulama/geri alma doğrulaması: ","Apply/restore proof: ")+$"{r.AppliedReadback} / {r.RestoreReadback}"; } catch { return $"{Path.GetFileName(p)} | CriticalNeedsReview"; } })):Words.T("Fiziksel GPU testi kaydı yok.","No physical GPU validation records."); }
    /// <summary>
    /// A run is pending when validation or loading throws, or when its status is not terminal. For
    /// example, request.json present but result.json absent makes Load throw, so the run counts as
    /// pending. Folders without request.json are skipped. A terminal run is still pending if any
    /// transaction file has a state other than Restored, FailedOriginalConfirmed or
    /// NoChangeRecovered.
    /// </summary>
    internal static string[] PendingIn(string root) => Directory.EnumerateDirectories(root).Where(p=>Guid.TryParseExact(Path.GetFileName(p),"N",out _)).Where(p=>{ try{ SafeCleanup.ValidateRoot(p); if(!File.Exists(Path.Combine(p,"request.json"))) return false; var result=Load<PhysicalResult>(Path.Combine(p,"result.json")).Status; if(result is not("RestoredVerified" or "FailedOriginalConfirmed" or "RecoveredOriginalVerified" or "AbortedNoWrite")) return true; var txn=Path.Combine(p,"Transactions"); if(!Directory.Exists(txn)) return false; SafeCleanup.ValidateRoot(txn); return Directory.EnumerateFiles(txn,"*.json").Any(f=>Load<GpuTransaction>(f).State is not("Restored"or"FailedOriginalConfirmed"or"NoChangeRecovered")); } catch { return true; } }).Select(Path.GetFileName).OfType<string>().ToArray();
    /// <summary>
    /// GlobalPower needs the exact NVAPI target. FrameCap builds its alias scope from the Before
    /// context. AMD is limited to AntiLag or Chill, and anything else throws NotSupportedException.
    /// </summary>
    internal static IGpuSettingBackend Backend(PhysicalGpuPlan plan,PhysicalGpuTestConsent? consent=null)
        => plan.Vendor=="NVIDIA"&&plan.Setting=="GlobalPower"&&plan.Target=="NVAPI_CURRENT_GLOBAL_POWER"?new NvidiaGlobalPowerSettings(plan.Before,plan.Desired,consent)
            : plan.Vendor=="NVIDIA"&&plan.Setting=="FrameCap"
                ? new NvidiaGameSettings(plan.Target,NvidiaPerGame.FrameLimitId,consent,NvidiaAliasScope.FromContext(plan.Before.Context))
            : plan.Vendor=="AMD"&&plan.Setting is "AntiLag" or "Chill" ? (IGpuSettingBackend)new AmdDeviceSettings(plan.Target,plan.Setting,consent)
            : throw new NotSupportedException("Validation target unsupported");
    /// <summary>
    /// Every path sets reason. Even a true result carries a note asking the operator to declare the
    /// machine a physical test host.
    /// </summary>
    internal static bool EligibleHost(out string reason)
    {
        try
        {
            // Any Ac value other than 1 blocks, including the unknown value.
            if(!GetSystemPowerStatus(out var power)||power.Ac!=1){ reason="AC power required / AC güç gerekli"; return false; }
            if(Engine.KnownGameRunning()){ reason="Known game running / Bilinen oyun açık"; return false; }
            using ManagementObjectSearcher computer=new("SELECT Manufacturer,Model FROM Win32_ComputerSystem");
            using var values=computer.Get();
            foreach(ManagementObject managed in values)
            {
                using(managed)
                {
                    // A null Manufacturer or Model becomes empty, and the lowercased pair is
                    // matched by substring.
                    string id=(managed["Manufacturer"]?.ToString()+" "+managed["Model"]?.ToString()).ToLowerInvariant();
                    if(new[]{"virtual","vmware","virtualbox","qemu","kvm","parallels","xen"}.Any(id.Contains)){ reason="Virtual host blocked; physical GPU host required / Sanal ortam engellendi"; return false; }
                }
            }
            // Counted after enumeration; if WMI returns no rows, the host cannot be identified and
            // is refused.
            if(values.Count==0){ reason="Host identification unavailable / Bilgisayar kimliği okunamadı"; return false; }
            reason="Physical host not independently certified; operator declaration required / Operatör fiziksel test bilgisayarı beyanı gerekli";
            return true;
        }catch(Exception ex){ reason="Host check unavailable / Bilgisayar kontrolü kullanılamıyor: "+ex.GetType().Name; return false; }
    }
    internal static PhysicalProbe Probe(string vendor,string game)
    {
        // The NVIDIA global power probe skips EligibleHost entirely. On error it returns no plans,
        // a masked message and eligible false.
        if(vendor=="NVIDIA"&&game=="NVAPI_CURRENT_GLOBAL_POWER")
        {
            try{return NvidiaGlobalPowerSettings.Probe();}
            catch(Exception ex){return new([],new[]{ex.GetType().Name+": "+DataPaths.Mask(ex.Message)},false);}
        }
        var notes=new List<string>();
        // The eligibility reason is always the first note, even when the host passes.
        bool eligible=EligibleHost(out var reason);notes.Add(reason);
        var plans=new List<PhysicalGpuPlan>();
        if(vendor=="AMD"&&!AmdPhysicalValidationAvailable)
        {
            notes.Add("AMD physical writes/recovery disabled: Complete supported conflict-state and physical write/restore acceptance is required; no blind sibling-setting changes. / AMD fiziksel yazma/kurtarma kapalı: Desteklenen tam çakışma durumu ve fiziksel yazma/geri alma kabulü gerekli; ilişkili ayarlar körlemesine değiştirilmez.");
            // AMD returns the host eligibility it found but never any plans.
            return new(plans.ToArray(),notes.ToArray(),eligible);
        }
        if(!eligible)return new(plans.ToArray(),notes.ToArray(),false);
        try
        {
            if(vendor=="NVIDIA")
            {
                // VEN_10DE is NVIDIA's PCI vendor id.
                var devices=GpuAdapters.Devices("VEN_10DE");
                if(devices.Length==0)throw new NotSupportedException("No NVIDIA GPU / NVIDIA GPU yok");
                var profiles=NvidiaProfileInspection.Read(game);
                notes.Add(profiles.Describe());
                // An alias scope is built only when the profile has more than one application
                // entry, so the test covers every matching entry.
                var all=profiles.ApplicationCount>1
                    ?NvidiaAliasScope.Create(game,profiles) : null;
                if(all!=null)notes.Add(Words.T("Kontrollü test tüm doğrulanmış profil kayıtlarını kapsar: ","Controlled test covers all verified profile entries: ")+string.Join(" + ",profiles.Applications.Select(a=>a.NameHint)));
                var probe=new NvidiaGameSettings(game,NvidiaPerGame.FrameLimitId,null,all);
                var current=probe.ReadFresh();
                if(!current.Supported||!uint.TryParse(current.Value,out uint cap))throw new NotSupportedException("Frame cap unavailable / FPS sınırı okunamıyor");
                uint temporary=cap==0?60u:Math.Min(cap,60u)-1u;
                if(temporary<1)throw new NotSupportedException("No conservative temporary cap / Ölçülü geçici sınır bulunamadı");
                // Only Value and Defined change, so Context stays equal to current, which
                // ConservativePlan requires.
                var desired=current with{Value=temporary.ToString(System.Globalization.CultureInfo.InvariantCulture),Defined=true};
                probe.ValidateDesired(current,desired);
                // Target is the game's full path. The device label lists the covered profile
                // entries when an alias scope is used.
                plans.Add(new(vendor,Path.GetFullPath(game),"FrameCap",devices[0].Caption+(all==null?"":" / "+string.Join(" + ",profiles.Applications.Select(a=>a.NameHint))),devices[0].Driver,current,desired));
            }else if(vendor=="AMD")
            {
                // VEN_1002 is AMD's PCI vendor id.
                var devices=GpuAdapters.Devices("VEN_1002");
                if(devices.Length==0)throw new NotSupportedException("No AMD GPU / AMD GPU yok");
                foreach(var card in AmdDeviceSettings.Discover())
                {
                    // Each card has its own try, so one failing card only adds a note and the
                    // others are still planned.
                    try
                    {
                        var antiProbe=new AmdDeviceSettings(card.Pnp,"AntiLag",null);
                        var anti=antiProbe.ReadFresh();
                        string setting;IGpuSettingBackend probe;GpuSettingState current,desired;
                        // If Anti-Lag is on, the test turns it off. Otherwise Chill must be off
                        // with a context ending in "|other=0", and the test turns Chill on.
                        if(anti.Supported&&anti.Value=="1")
                        {setting="AntiLag";probe=antiProbe;current=anti;desired=anti with{Value="0"};}
                        else{setting="Chill";probe=new AmdDeviceSettings(card.Pnp,setting,null);current=probe.ReadFresh();if(!current.Supported||current.Value!="0"||!current.Context.EndsWith("|other=0",StringComparison.Ordinal))throw new NotSupportedException("No conflict-free conservative change / Çakışmasız ölçülü değişiklik yok");desired=current with{Value="1"};}
                        probe.ValidateDesired(current,desired);
                        // The driver text joins the drivers of all AMD adapters, not only this
                        // card's.
                        var name=card.Name+" / "+card.Type;var driver=string.Join("; ",devices.Select(d=>d.Driver));
                        plans.Add(new(vendor,card.Pnp,setting,name,driver,current,desired));
                    }catch(Exception exception){notes.Add(card.Name+": "+exception.Message);}
                }
            }
            else notes.Add("Intel writes disabled / Intel yazma kapalı");
        }catch(Exception ex){notes.Add(ex.GetType().Name+": "+DataPaths.Mask(ex.Message));}
        // Rejected plans get a note, so the caller sees why a device has no plan.
        foreach(var rejected in plans.Where(p=>!ConservativePlan(p)))notes.Add(rejected.Device+": Conservative validation policy rejected / Ölçülü doğrulama politikası reddetti");
        return new(plans.Where(ConservativePlan).ToArray(),notes.ToArray(),eligible);
    }
    internal static bool ConservativePlan(PhysicalGpuPlan p)
    {
        // Both states must be supported with identical Context, and the desired state must be
        // explicitly defined.
        if(!p.Before.Supported||!p.Desired.Supported||p.Before.Context!=p.Desired.Context||!p.Desired.Defined)return false;
        if(p.Vendor=="NVIDIA"&&p.Setting=="GlobalPower")
            return p.Target=="NVAPI_CURRENT_GLOBAL_POWER"&&NvidiaGlobalPowerSettings.Pair(p.Before,p.Desired);
        if(p.Vendor=="NVIDIA"&&p.Setting=="FrameCap"&&uint.TryParse(p.Before.Value,out uint before)&&uint.TryParse(p.Desired.Value,out uint after))return after>0&&after<=60&&(before==0||after<before);
        // Any non-AMD plan that reaches here is refused. AMD also needs a defined Before and a
        // complete conflict snapshot.
        if(p.Vendor!="AMD"||!p.Before.Defined||!AmdDeviceSettings.CompleteConflictSnapshot(p.Before.Context))return false;
        if(p.Setting=="AntiLag")return p.Before.Value=="1"&&p.Desired.Value=="0";
        if(p.Setting!="Chill"||p.Before.Value!="0"||p.Desired.Value!="1")return false;
        // Anchored at the end of Context. The boost, Anti-Lag level and other fields must be 0
        // (boost and other may also be unsupported), and the match has a one-second timeout.
        var snapshot=System.Text.RegularExpressions.Regex.Match(p.Before.Context,@"\|chillRange=(\d+):(\d+)\|boost=(?:0|unsupported)\|antiLagLevel=0\|other=(?:0|unsupported)$",System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));
        // "|chillRange=60:144|boost=0|antiLagLevel=0|other=0" gives low 60 and high 144 and
        // passes; a range of 0:144 fails because low must be at least 1.
        return snapshot.Success&&int.TryParse(snapshot.Groups[1].Value,out int low)&&int.TryParse(snapshot.Groups[2].Value,out int high)&&low>=1&&high>=low&&high<=360;
    }
    internal static void RequireRequestAllowed(PhysicalRequest r)
    {
        // Recovery requests skip the risky-feature gate and the user agreement, so an interrupted
        // run can still be restored.
        if(r.Recovery)return;
        RiskyFeatures.Require("gpu-write");
        UserAgreement.RequireAccepted();
    }
    internal static void ValidateRequest(PhysicalRequest r)
    {
        RequireRequestAllowed(r);
        // The GlobalPower consent is required even when recovering.
        if(r.Plan.Setting=="GlobalPower"&&!r.GlobalPowerConsent)throw new UnauthorizedAccessException("Explicit NVIDIA current-global power scope required");
        // New GlobalPower tests also need the feature switch and a logical context; recovery is
        // exempt.
        if(r.Plan.Setting=="GlobalPower"&&!r.Recovery&&
            (!NvidiaGlobalPowerSettings.NewGlobalTestsEnabled||!NvidiaGlobalPowerSettings.LogicalContext(r.Plan.Before.Context)))
            throw new NotSupportedException("Global power write acceptance failed; new test disabled");
        if(r.Plan.Vendor=="AMD"&&!AmdPhysicalValidationAvailable)throw new NotSupportedException("AMD writes/recovery locked: complete Boost/Anti-Lag Next conflict snapshot unavailable");
        // Machine name and SID must match this session. The request must declare either a
        // dedicated host or an authorized current-host test. New runs need games closed, and AMD
        // needs GPU-wide consent.
        if(r.Machine!=Environment.MachineName||r.Sid!=Engine.Sid()||((!r.DedicatedHost&&!r.AuthorizedCurrentHostTest)||((!r.Recovery&&!r.GamesClosed)||(r.Plan.Vendor=="AMD"&&!r.GpuWide))))throw new UnauthorizedAccessException("Physical host, closed games and explicit scope consent required");
        if(!ConservativePlan(r.Plan))throw new NotSupportedException("Conservative validation plan required");
        // Host eligibility (AC power, no known game, not virtual) is checked again only for new
        // runs.
        if(!r.Recovery&&!EligibleHost(out var reason))throw new InvalidOperationException(reason);
    }
    internal static PhysicalResult Roundtrip(string runId,IGpuSettingBackend backend,GpuSettingState before,GpuSettingState desired,GpuTransactionManager manager,bool consent)
    {
        // Any other backend type is labelled MOCK_ONLY, which AcceptanceResult never passes and
        // RecordTestEvent refuses.
        string evidence=backend is NvidiaGameSettings or NvidiaGlobalPowerSettings or AmdDeviceSettings?"PHYSICAL_GPU":"MOCK_ONLY";
        // These progress flags let a failure result report how far the test got.
        string? id=null;GpuSettingState? applied=null,after=null;bool didApply=false,didReadback=false,didRestore=false;
        try
        {
            if(!consent||!backend.WriteAuthorized)throw new UnauthorizedAccessException("Explicit consent missing");
            // GpuSettingState is compared by value, so a change by another tool since the preview
            // stops the test before any write.
            if(backend.ReadFresh()!=before)throw new GpuConflictException("Preview changed; no test started");
            if(before==desired)throw new NotSupportedException("No actual test change selected");
            // The manager records the operation durably and returns its id, which must be an "N"
            // GUID.
            id=manager.Apply(backend,desired,true);
            if(!Guid.TryParseExact(id,"N",out _))throw new IOException("No owned GPU operation created");
            didApply=true;
            applied=backend.ReadFresh();
            // The fresh readback must equal desired exactly, including Defined and Context.
            didReadback=applied==desired;
            if(!didReadback)throw new IOException("Test readback changed");
            manager.Restore(backend,id);
            after=backend.ReadFresh();
            didRestore=after==before;
            // A restore that does not reproduce before is critical and is not retried.
            if(!didRestore)throw new GpuCriticalException("Final original-state proof failed",null);
            return new(runId,evidence,"RestoredVerified",didApply,didReadback,true,true,id,"One setting temporarily changed and original value plus definition verified",applied,after);
        }
        catch(GpuCriticalException ex){return new(runId,evidence,"CriticalNeedsReview",didApply,didReadback,false,false,id,ex.GetType().Name+": "+DataPaths.Mask(ex.Message),applied,after);}
        catch(Exception ex)
        {
            // Restores only when an operation id exists, then re-reads. When preflight failed, the
            // id is null and only the read runs.
            try{if(id!=null&&Guid.TryParseExact(id,"N",out _))manager.Restore(backend,id);after=backend.ReadFresh();didRestore=after==before;}
            catch(Exception restoreEx)
            {
                // If the re-read fails and the manager holds no records, nothing was written, so
                // the run counts as aborted.
                if(!manager.HasOperationRecords)return new(runId,evidence,"AbortedNoWrite",false,false,false,false,null,"Preflight changed/unavailable; no durable operation or setter was started. "+DataPaths.Mask(ex.Message),null,null);
                return new(runId,evidence,"CriticalNeedsReview",didApply,didReadback,false,false,id,restoreEx.GetType().Name+": "+DataPaths.Mask(restoreEx.Message),applied,after);
            }
            if(!didRestore&&!manager.HasOperationRecords)return new(runId,evidence,"AbortedNoWrite",false,false,false,false,null,"Preflight changed; no operation started and external state preserved.",null,null);
            // Otherwise the original is either confirmed, giving FailedOriginalConfirmed, or not,
            // giving CriticalNeedsReview.
            return new(runId,evidence,didRestore?"FailedOriginalConfirmed":"CriticalNeedsReview",didApply,didReadback,didRestore,didRestore,id,ex.GetType().Name+": "+DataPaths.Mask(ex.Message),applied,after);
        }
    }
    internal static void VerifyRecoveryRequest(PhysicalRequest request,string runFolder)
    {
        // Loading the saved request first makes recovery fail when the run folder lacks
        // request.json.
        var saved=Load<PhysicalRequest>(Path.Combine(runFolder,"request.json"));
        // Plans are compared through their JSON serialization. The request must also match the
        // current machine and SID.
        if(saved.Machine!=request.Machine||saved.Sid!=request.Sid||saved.RunId!=request.RunId||JsonSerializer.Serialize(saved.Plan)!=JsonSerializer.Serialize(request.Plan)||request.Machine!=Environment.MachineName||request.Sid!=Engine.Sid())
            throw new InvalidDataException("Recovery request does not match the saved request");
    }
    internal static void VerifyRecoveryRecord(GpuTransaction record,PhysicalGpuPlan plan,string backendIdentity)
    {
        // Each transaction must name the same backend identity that will restore it.
        if(record.Backend!=backendIdentity)
            throw new InvalidDataException("Recovery target mismatch");
        // The recorded before and desired states must equal the approved plan's, so recovery never
        // writes values that were not approved.
        if(record.Before!=plan.Before||record.Desired!=plan.Desired)
            throw new InvalidDataException("Recovery record differs from the approved plan");
    }
    internal static PhysicalResult Action(PhysicalRequest request)
    {
        ValidateRequest(request);
        // Recovery runs only after ValidateRequest, with its relaxed rules, and after the saved
        // request matches.
        if(request.Recovery)VerifyRecoveryRequest(request,RunFolder(request.RunId));
        if(request.Recovery&&request.Plan.Setting=="GlobalPower")
        {
            // GlobalPower recovery is delegated. The stored result is returned without saving a
            // new result or writing a report.
            NvidiaGlobalPowerSettings.RecoverSavedTest(request.RunId,true);
            return Load<PhysicalResult>(Path.Combine(RunFolder(request.RunId),"result.json"));
        }
        var folder=RunFolder(request.RunId);
        // Consent is built from the request flags; RecoveryOnly is set for recovery runs.
        var consent=new PhysicalGpuTestConsent(request.Machine,request.Sid,true,request.DedicatedHost,request.GpuWide,request.AuthorizedCurrentHostTest,request.GlobalPowerConsent){RecoveryOnly=request.Recovery};
        var backend=Backend(request.Plan,consent);
        // Transactions live inside the run folder, which is the place PendingIn inspects.
        var manager=new GpuTransactionManager(Path.Combine(folder,"Transactions"),request.Machine,request.Sid);
        PhysicalResult result;
        if(!request.Recovery)
            result=Roundtrip(request.RunId,backend,request.Plan.Before,request.Plan.Desired,manager,true);
        else
        {
            try
            {
                // Every transaction file is verified and then restored in turn; the first mismatch
                // throws and stops the loop. A missing Transactions folder also throws and becomes
                // critical.
                foreach(var file in Directory.EnumerateFiles(Path.Combine(folder,"Transactions"),"*.json"))
                {
                    var id=Path.GetFileNameWithoutExtension(file);
                    VerifyRecoveryRecord(manager.Inspect(id),request.Plan,backend.Identity);
                    manager.Restore(backend,id);
                }
                // Success depends only on the final read matching the plan's Before, however many
                // records were restored.
                var value=backend.ReadFresh();bool ok=value==request.Plan.Before;
                // Applied is false, so AcceptanceResult reports a recovered run as UNVERIFIED,
                // never as PASS.
                result=new(request.RunId,"PHYSICAL_GPU",ok?"RecoveredOriginalVerified":"CriticalNeedsReview",false,false,ok,ok,null,"Interrupted validation recovery; not a full physical acceptance pass",null,value);
            }catch(Exception ex){result=new(request.RunId,"PHYSICAL_GPU","CriticalNeedsReview",false,false,false,false,null,ex.GetType().Name+": "+DataPaths.Mask(ex.Message),null,null);}
        }
        // The result is saved before the report is written, so PendingIn stops listing the run
        // even if report writing fails.
        Save(Path.Combine(folder,"result.json"),result);
        WriteReport(request,result);
        return result;
    }

    internal static string WriteReport(PhysicalRequest request,PhysicalResult result)
    {
        // RunFolder validates the run id before it is used in the report file name.
        RunFolder(request.RunId);
        const string nl="\n";
        // Missing readbacks print as NOT PROVEN, so the report never shows an unverified state as
        // a value.
        string text="GPU FİZİKSEL DOĞRULAMA / PHYSICAL GPU VALIDATION"+nl+
            request.Plan.Vendor+" | "+request.Plan.Device+" | "+request.Plan.Driver+nl+
            request.Plan.Setting+nl+
            "Test scope / Test kapsamı: "+(request.AuthorizedCurrentHostTest?"Explicit current PC / Bu bilgisayar için açık onay":"Declared dedicated host / Ayrılmış test bilgisayarı beyanı")+nl+
            "Run: "+result.RunId+nl+
            "Evidence / Kanıt: "+result.Evidence+nl+
            "Status / Durum: "+result.Status+nl+
            "Before / Önce: "+request.Plan.Before.Value+" | defined / açık tanım: "+request.Plan.Before.Defined+nl+
            "Target / Geçici: "+request.Plan.Desired.Value+" | defined: "+request.Plan.Desired.Defined+nl+
            "After apply / Uygulama sonrası: "+(result.AfterApply?.Value??"NOT PROVEN / KANIT YOK")+" | defined: "+result.AfterApply?.Defined+nl+
            "After restore / Geri alma sonrası: "+(result.AfterRestore?.Value??"NOT PROVEN / KANIT YOK")+" | defined: "+result.AfterRestore?.Defined+nl+
            "Apply verified / Uygulama doğrulandı: "+result.AppliedReadback+nl+
            "Restore verified / Geri alma doğrulandı: "+result.RestoreReadback+nl+
            "Operation: "+result.OperationId+nl+result.Detail+nl+
            "No FPS improvement measured / FPS artışı ölçülmedi. One-device test is not independent commercial certification / Tek cihaz testi bağımsız ticari sertifika değildir.";
        string markup=ReportMarkup(text);
        // The HTML report goes to the shared Reports folder, named after the run id.
        string path=Path.Combine(DataPaths.Folder("Reports"),"physical-"+request.RunId+".html");
        File.WriteAllText(path,markup,System.Text.Encoding.UTF8);
        var jsonReport=Path.ChangeExtension(path,"json");
        // A JSON twin beside the HTML is written through Save, with string fields masked.
        Save(jsonReport,new{runId=request.RunId,authorized=request.AuthorizedCurrentHostTest,dedicated=request.DedicatedHost,vendor=DataPaths.Mask(request.Plan.Vendor),device=DataPaths.Mask(request.Plan.Device),driver=DataPaths.Mask(request.Plan.Driver),setting=DataPaths.Mask(request.Plan.Setting),before=DataPaths.Mask(request.Plan.Before.Value),beforeDefined=request.Plan.Before.Defined,status=result.Status,evidence=result.Evidence,applied=result.Applied,appliedReadback=result.AppliedReadback,restored=result.Restored,restoreReadback=result.RestoreReadback,after=result.AfterApply is null?null:DataPaths.Mask(result.AfterApply.Value),afterDefined=result.AfterApply?.Defined,restored2=result.AfterRestore is null?null:DataPaths.Mask(result.AfterRestore.Value),restored2Defined=result.AfterRestore?.Defined,detail=DataPaths.Mask(result.Detail)});
        return path;
    }
    /// <summary>
    /// Content is masked and then HTML-encoded, so characters such as &lt; in device names show as
    /// text. pre-wrap keeps the line breaks.
    /// </summary>
    internal static string ReportMarkup(string content)
        => "<!doctype html><meta charset='utf-8'><title>GPU validation</title><style>body{font:16px Segoe UI;background:#101a2c;color:#edf3fa;max-width:1000px;margin:3em auto;white-space:pre-wrap}</style>"+System.Net.WebUtility.HtmlEncode(DataPaths.Mask(content));
}
