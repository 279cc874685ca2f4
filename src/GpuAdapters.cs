/*
 * Collects read-only GPU feature rows from the NVIDIA, AMD and Intel adapters and renders them as
 * text or JSON. Inspect runs the adapters under one lock, turns an adapter's exception into a
 * Failed row, and appends AMD conflict snapshots and two fixed NotTested rows. Describe formats
 * the rows, Report saves them as JSON, and ReadRowsIsolated gets the same rows from a child
 * process of this executable. SignedDriverLibrary loads a vendor DLL only after signature and
 * publisher checks.
 */
using Microsoft.Win32.SafeHandles;
using System.Text.Json;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text; namespace PCOptimizer;
internal record GpuFeature(string Vendor,string Device,string Driver,string Api,string Feature,GpuStage Stage,string? Value,string Reason,bool WriteEnabled=false,NvidiaSettingInfo? Nvidia=null);
internal static class GpuAdapters {
 /// <summary>
 /// Held for all of Inspect, so concurrent calls run the native vendor runtimes one after another.
 /// </summary>
 private static readonly object Sync=new();
 /// <summary>
 /// Describe replaces this exact text with its translation, so rows that repeat the wording
 /// literally must keep it identical.
 /// </summary>
 internal const string Locked="Automatic writes disabled: independent feature/driver acceptance is incomplete. Controlled physical validation is separate. No tuning or global profile edits.";
 /// <summary>
 /// A failing adapter does not stop the others. Conflict snapshots are tried only when some AMD row
 /// reached Read, and their failure keeps just the exception type. The two trailing NotTested rows
 /// are added on every call, whatever the hardware.
 /// </summary>
 internal static IReadOnlyList<GpuFeature> Inspect(){lock(Sync){var rows=new List<GpuFeature>(); foreach(IGpuAdapter a in new IGpuAdapter[]{new NvidiaAdapter(),new AmdAdapter(),new IntelAdapter()}){try{rows.AddRange(a.Inspect());}catch(Exception e){rows.Add(new GpuFeature(a.Vendor,"Unknown","Unknown","Native API","Initialization",GpuStage.Failed,null,e.GetType().Name+": "+e.Message));}} if(rows.Any(r=>r.Vendor=="AMD"&&r.Stage==GpuStage.Read)){try{rows.AddRange(AmdDeviceSettings.InspectConflictSnapshots());}catch(Exception e){rows.Add(new GpuFeature("AMD","Unknown","Unknown","ADLX","Conflict snapshot",GpuStage.NotTested,null,e.GetType().Name));}} rows.Add(new GpuFeature("NVIDIA","Per-game profile","—","NVAPI DRS","Setter / save / fresh read / rollback",GpuStage.NotTested,null,"Existing per-game native module retained. Automatic writes disabled; acceptance is feature/driver scoped. Reading the global profile grants no write authorization.")); rows.Add(new GpuFeature("AMD","GPU-wide, exact PNP identity","—","ADLX","Anti-Lag / Chill setter / rollback",GpuStage.NotTested,null,"Existing conflict/type guarded module retained. Native writes disabled pending complete feature/driver acceptance and explicit physical-test authorization.")); return rows;}}
 /// <summary>
 /// Each row becomes Vendor | Device | Driver | Api/Feature | stage | value | reason, and rows are
 /// joined with CRLF; a null Value prints as an em dash. With Words.Tr set, the default arm of the
 /// stage switch labels Failed, and three known reason phrases are swapped by substring. Otherwise
 /// the stage is the upper-cased enum name, e.g. NOTTESTED.
 /// </summary>
 internal static string Describe(IReadOnlyList<GpuFeature> rows)=>string.Join("\r\n",rows.Select(r=>$"{r.Vendor} | {r.Device} | {r.Driver} | {r.Api}/{r.Feature} | {(Words.Tr?r.Stage switch{GpuStage.Read=>"OKUNDU",GpuStage.Applied=>"UYGULANDI",GpuStage.Verified=>"DOĞRULANDI",GpuStage.Restored=>"GERİ ALINDI",GpuStage.Unsupported=>"DESTEKLENMİYOR",GpuStage.NotTested=>"TEST EDİLEMEDİ",_=>"BAŞARISIZ"}:r.Stage.ToString().ToUpperInvariant())} | {r.Value?? "—"} | {(Words.Tr?r.Reason.Replace(Locked,"Otomatik yazma kapalı: bağımsız özellik/sürücü kabulü eksik. Kontrollü fiziksel doğrulama ayrı bir işlemdir. Donanım hız aşırtma ve genel profil değişikliği yapılmaz.").Replace("No Intel GPU detected; IGCL not loaded","Intel GPU algılanmadı; IGCL yüklenmedi").Replace("Runtime initialized; settings not changed","Çalışma zamanı başlatıldı; ayarlar değiştirilmedi"):r.Reason)}"));
 /// <summary>
 /// Inspects in this process; the 32-hex-digit GUID file name keeps repeated reports from
 /// overwriting each other.
 /// </summary>
 internal static string Report(){var rows=Inspect(); string path=Path.Combine(DataPaths.Folder("Reports"),"gpu-"+Guid.NewGuid().ToString("N")+".json"); File.WriteAllText(path,JsonSerializer.Serialize(rows,new JsonSerializerOptions{WriteIndented=true})); return Describe(rows)+"\r\nJSON: "+path;}
 internal static string ReadIsolated(){return Describe(ReadRowsIsolated());}
 /// <summary>
 /// The child gets 30 seconds before it is killed. A nonzero exit code, a file over 1 MiB (1048576
 /// bytes) or JSON that deserializes to null each throw; a missing file fails when its length is
 /// read.
 /// </summary>
 internal static IReadOnlyList<GpuFeature> ReadRowsIsolated(){string root=Path.Combine(DataPaths.Folder("Reports"),"gpu-"+Guid.NewGuid().ToString("N")+".json");var info=new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath){UseShellExecute=false,CreateNoWindow=true};info.ArgumentList.Add("--gpu-json");info.ArgumentList.Add(root);using Process process=Process.Start(info)??throw new IOException("GPU worker start failed"); if(!process.WaitForExit(30000)){process.Kill();throw new TimeoutException("GPU worker timed out; no driver writes requested.");}if(process.ExitCode!=0)throw new IOException("GPU worker failed: "+process.ExitCode);if(new FileInfo(root).Length>1048576)throw new InvalidDataException("GPU result exceeds bound"); return JsonSerializer.Deserialize<List<GpuFeature>>(File.ReadAllText(root))??throw new InvalidDataException("GPU result missing");}
 /// <summary>
 /// Matches by case-insensitive substring of PNPDeviceID, e.g. "VEN_10DE"; missing Name or
 /// DriverVersion become "Unknown". The adapters treat an empty array as Unsupported.
 /// </summary>
 internal static (string Caption,string Driver)[] Devices(string pci){using var s=new ManagementObjectSearcher("SELECT Name,DriverVersion,PNPDeviceID FROM Win32_VideoController");using var c=s.Get();var list=new List<(string,string)>(); foreach(ManagementObject o in c){using(o)if((o["PNPDeviceID"]?.ToString()??"").Contains(pci,StringComparison.OrdinalIgnoreCase))list.Add((o["Name"]?.ToString()??"Unknown",o["DriverVersion"]?.ToString()??"Unknown"));}return list.ToArray();}
}
internal sealed class SignedDriverLibrary:IDisposable{
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]private static extern IntPtr LoadLibraryEx(string path,IntPtr reserved,uint flags);
 [DllImport("kernel32.dll")]private static extern bool FreeLibrary(IntPtr library);
 internal IntPtr Handle{get;}
 /// <summary>
 /// Every check throws before any load: a System32 path, a valid Authenticode signature, and a
 /// signer simple name containing the publisher text. Flags 0x900 are
 /// LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR and LOAD_LIBRARY_SEARCH_SYSTEM32, so dependencies resolve only
 /// from those folders.
 /// </summary>
 internal SignedDriverLibrary(string filename,string publisher){string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),filename);SafeCleanup.ValidateRoot(Path.GetDirectoryName(path));if(!File.Exists(path)||!Authenticode.Valid(path))throw new FileNotFoundException("Trusted installed driver library unavailable: "+filename);using var certificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(path));if(!certificate.GetNameInfo(X509NameType.SimpleName,false).Contains(publisher,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unexpected driver publisher.");Handle=LoadLibraryEx(path,IntPtr.Zero,0x00000900);if(Handle==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());}
 /// <summary>
 /// T's signature and calling convention must match the native export; delegates must not be called
 /// after Dispose.
 /// </summary>
 internal T Export<T>(string name)where T:Delegate=>Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(Handle,name));
 public void Dispose(){if(Handle!=IntPtr.Zero)FreeLibrary(Handle);}
}
