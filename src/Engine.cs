/*
 * Collects the Windows-side operations of the optimizer: it detects known game and installer
 * processes, reads the per-user Game Mode registry value, and guards Game Mode apply and restore.
 * Apply first calls ApplyBlocked, then looks for backups from older versions, and only then hands
 * the registry store, BackupFile, machine name and user SID to GameModeManager. It also parses
 * frametime CSV logs into FrameStats and writes masked HTML and JSON reports. Inventory builds a
 * hardware summary from environment data, the registry, DriveInfo and Win32 calls. Results are
 * logged as masked lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Win32;
namespace PCOptimizer;
internal static class Engine
{
 internal const string GameKey=@"Software\Microsoft\GameBar";
 /// <summary>
 /// The data folder depends on PackageSafety.Restricted, so restricted and unrestricted runs keep
 /// separate backup and record locations.
 /// </summary>
 internal static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),PackageSafety.Restricted?@"PCOptimizerPro.MSIX.Development\LegacyRecords":"PC-Optimizer-TR-Final");
 internal static readonly string BackupFile=Path.Combine(Root,"gamemode-backup.json");
 /// <summary>
 /// Process.ProcessName has no ".exe" suffix, so these entries are bare names, matched
 /// case-insensitively.
 /// </summary>
 static readonly HashSet<string> GameProcesses=new(StringComparer.OrdinalIgnoreCase){"VALORANT-Win64-Shipping","cs2","csgos2","TslGame","TslGame_BE","FortniteClient-Win64-Shipping","r5apex","RainbowSix","League of Legends","Overwatch","eldenring","GTA5"};
 internal static bool IsKnownGameProcess(string name)=>GameProcesses.Contains(name);
 internal static void Log(string message)=>File.AppendAllText(Path.Combine(DataPaths.Folder("Logs"),"operations.log"),$"{DateTimeOffset.Now:O} {DataPaths.Mask(message)}{Environment.NewLine}",System.Text.Encoding.UTF8);
 internal static string Sid()=>WindowsIdentity.GetCurrent().User?.Value??throw new InvalidOperationException("Kullanıcı SID okunamadı.");
 internal static bool KnownGameRunning()
 {
  // A process can exit or deny access while its name is read, so that exception is swallowed. The
  // finally block disposes each process handle it visits.
  foreach(Process process in Process.GetProcesses())
   try{if(IsKnownGameProcess(process.ProcessName))return true;}catch{}finally{process.Dispose();}
  return false;
 }
 internal static bool KnownInstallationRunning()
 {
  // These names are matched the same way as the game list. Any one of them counts as an
  // installation or servicing activity.
  HashSet<string>names=new(new[]{"msiexec","setup","setuphost","Windows11InstallationAssistant","Windows10UpgraderApp","TiWorker","TrustedInstaller"},StringComparer.OrdinalIgnoreCase);
  foreach(Process process in Process.GetProcesses()) try{if(names.Contains(process.ProcessName))return true;}catch{}finally{process.Dispose();}
  return false;
 }
 internal static (bool Exists,int? Value) ReadGameMode()
 {
  using RegistryKey? key=Registry.CurrentUser.OpenSubKey(GameKey,false);
  // A missing key or a missing value gives (false, null) instead of an error. The value name is
  // matched case-insensitively.
  if(key is null||!key.GetValueNames().Contains("AutoGameModeEnabled",StringComparer.OrdinalIgnoreCase))return(false,null);
  // Any kind other than DWORD throws, so the int cast below only runs on a DWORD value.
  if(key.GetValueKind("AutoGameModeEnabled")!=RegistryValueKind.DWord)throw new InvalidOperationException("Game Mode kayıt türü desteklenmiyor.");
  return(true,(int)key.GetValue("AutoGameModeEnabled")!);
 }
 /// <summary>
 /// The acceptance check returns a message. The package and agreement checks throw. Any pending
 /// journal or run skips Apply. Engine.Apply and PowerPlan.ApplyBalanced both start here; null
 /// means the write may go on.
 /// </summary>
 internal static string? ApplyBlocked(){if(!new NativeWindowsSettings().PhysicalAcceptance)return Words.T("Atlandı: fiziksel Windows uygulama/geri alma kabulü eksik.","Skipped: physical Windows apply/restore acceptance missing.");PackageSafety.RequireUnpackaged();UserAgreement.RequireAccepted();if(ProfileJournal.Pending()>0||GpuOperationStore.PendingCount()>0||PhysicalGpuValidation.PendingRuns().Length>0||(!OptimizationPlan.InExecution&&OptimizationPlan.Pending()>0||ReversibleCleanup.Pending()>0))return "Atlandı: önce yarım GPU doğrulamasını kurtarın.";return null;}
 /// <summary>
 /// The order is ApplyBlocked, then the old-version backup check, then the write. A non-null
 /// message stops the write and is returned unlogged.
 /// </summary>
 internal static string Apply(){if(ApplyBlocked() is { } skipped)return skipped;
   string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
   // V2 and V3 keep settings.json, while V4 keeps state-v4.json. Any one of these files blocks
   // Apply, so backups from two versions never exist side by side.
   foreach(string v in new[]{"V2","V3","V4"})if(File.Exists(Path.Combine(local,"PC-Optimizer-TR-"+v,"backups",v=="V4"?"state-v4.json":"settings.json")))return "Atlandı: önceki sürüme ait yedek var; eski sürümün geri alma işlemini kontrol edin.";
   string message=GameModeManager.Apply(new RegistryGameStore(),BackupFile,Environment.MachineName,Sid());Log(message);return message;}
 /// <summary>
 /// Restore does not go through ApplyBlocked. It only requires an unpackaged run, so a restore can
 /// go ahead while other work is pending.
 /// </summary>
 internal static string Restore(){PackageSafety.RequireUnpackaged();string message=GameModeManager.Restore(new RegistryGameStore(),BackupFile,Environment.MachineName,Sid());Log(message);return message;}
 internal static FrameStats ParseCsv(string path, string? selectedGroup = null)
 {
  // The size check runs before the file is opened. Row and stream limits below cap the work
  // further.
  if(new FileInfo(path).Length>50_000_000)throw new InvalidDataException("CSV 50 MB sınırını aşıyor.");
  using StreamReader stream=new(path);string header=stream.ReadLine()??throw new InvalidDataException("CSV boş.");
  // The header picks the delimiter: semicolon only when it has more semicolons than commas. For
  // example, "a;b;c,d" has 2 to 1 and gives ';', and a tie gives ','.
  char delimiter=header.Count(c=>c==';')>header.Count(c=>c==',')?';':',';
  // The first header that matches any of the three names becomes the frametime column.
  string[] columns=CsvRow(header,delimiter).Select(x=>x.Trim()).ToArray();int frameIndex=Array.FindIndex(columns,x=> new[]{"MsBetweenPresents","FrameTimeMs","Frametime (ms)"}.Contains(x,StringComparer.OrdinalIgnoreCase));
  if(frameIndex<0)throw new InvalidDataException("Desteklenen milisaniye frametime sütunu bulunamadı.");
  // Every identifying column found is used, so rows split into streams by their combined identity.
  int[]keyIndexes=columns.Select((value,index)=>(value,index)).Where(x=> new[]{"Application","ProcessName","ProcessID","SwapChainAddress"}.Contains(x.value,StringComparer.OrdinalIgnoreCase)).Select(x=>x.index).ToArray();
  Dictionary<string,(List<double> values,int invalid)>groups=new(StringComparer.OrdinalIgnoreCase);string? line;int rows=0;
  while((line=stream.ReadLine())!=null){if(++rows>1_000_000)throw new InvalidDataException("CSV bir milyon satır sınırını aşıyor; sessizce kısaltılmadı.");string[]fields=CsvRow(line,delimiter);if(fields.Length!=columns.Length)throw new InvalidDataException("CSV sütun sayısı tutarsız.");
   // A key looks like "Application=cs2 | ProcessID=42". Without identity columns, every row falls
   // into one stream.
   string key=keyIndexes.Length>0?string.Join(" | ",keyIndexes.Select(i=>$"{columns[i]}={fields[i].Trim()}")):"Kimliği belirtilmemiş tek akış";
   // A new bucket is only stored by the write-back at the end of the row, so the 64-stream limit
   // counts streams already seen.
   if(!groups.TryGetValue(key,out var bucket)){if(groups.Count>=64)throw new InvalidDataException("CSV 64 akış sınırını aşıyor.");bucket=(new(),0);}
   string raw=fields[frameIndex].Trim();bool parsed=double.TryParse(raw,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double v);
   // Semicolon files may use a decimal comma, so "16,7" is retried with tr-TR parsing.
   if(!parsed&&delimiter==';')parsed=double.TryParse(raw,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),out v);
   // The bucket is a tuple copy, so the assignment back into groups is what keeps the invalid
   // count and the list. Valid frame times lie in (0, 1000] ms.
   if(!parsed||!double.IsFinite(v)||v<=0||v>1000)bucket.invalid++;else bucket.values.Add(v);groups[key]=bucket;}
  if(groups.Count==0)throw new InvalidDataException("CSV'de kare satırı yok.");
  // With several streams and no choice made, the exception carries each stream's valid and invalid
  // counts. The caller can then pick one and call again with selectedGroup.
  if(selectedGroup==null&&groups.Count>1)throw new CsvGroupChoiceException(groups.Select(x=>new CsvGroup(x.Key,x.Value.values.Count,x.Value.invalid)).ToArray());
  string group=selectedGroup??groups.Keys.Single();if(!groups.TryGetValue(group,out var pair))throw new InvalidDataException("Seçilen akış CSV'de bulunamadı.");List<double> values=pair.values;int rejected=pair.invalid;
  // The allowed invalid count is max(1, floor(total*0.05)). With 100 valid frames, 5 invalid are
  // allowed (floor(105*0.05)=5), but 6 are not (floor(106*0.05)=5).
  if(values.Count<10||rejected>Math.Max(1,(int)Math.Floor((values.Count+rejected)*.05)))throw new InvalidDataException($"Akış güvenilir değil: {values.Count} geçerli ve {rejected} geçersiz kare. En az 10 geçerli kare ve en fazla %5 geçersiz satır (tek başlangıç satırı hariç) gerekir.");
  // After an ascending sort, the slowest frames are at the end. low is the slowest 1%, at least
  // one frame. sd is the population deviation (divided by n).
  values.Sort();int n=values.Count;int low=Math.Max(1,(int)Math.Ceiling(n*.01));double mean=values.Average(),sd=Math.Sqrt(values.Sum(x=>(x-mean)*(x-mean))/n);
  // Percentiles use nearest rank, values[ceil(n*p)-1]. For n=200, p50, p95 and p99 read indexes
  // 99, 189 and 197, and the 1% low FPS is 1000 over the mean of the 2 largest frame times.
  return new FrameStats(n,Math.Round(1000/mean,2),Math.Round(1000/values.TakeLast(low).Average(),2),Math.Round(values[(int)Math.Ceiling(n*.50)-1],3),Math.Round(values[(int)Math.Ceiling(n*.95)-1],3),Math.Round(values[(int)Math.Ceiling(n*.99)-1],3),Math.Round(values.Sum()/1000,2),Math.Round(sd,3),values.Count(x=>x>50),path,group,rejected);
 }
 /// <summary>
 /// A quote opens a quoted field only at the start of a field, and a doubled quote inside it adds
 /// one literal quote.
 /// </summary>
 static string[]CsvRow(string line,char delimiter){List<string>v=new();System.Text.StringBuilder sb=new();bool quoted=false,closed=false;for(int i=0;i<line.Length;i++){char c=line[i];if(quoted){if(c=='"'){if(i+1<line.Length&&line[i+1]=='"'){sb.Append('"');i++;}else{quoted=false;closed=true;}}else sb.Append(c);continue;}
   // After a closing quote, only whitespace may come before the delimiter, and that whitespace is
   // dropped. A stray quote or other text throws.
   if(c==delimiter){v.Add(sb.ToString());sb.Clear();closed=false;continue;}if(c=='"'&&sb.Length==0&&!closed){quoted=true;continue;}if(c=='"'||(closed&&!char.IsWhiteSpace(c)))throw new InvalidDataException("Geçersiz veya çok satırlı CSV alanı.");if(!closed)sb.Append(c);}
  // A quote left open at the end of the line means a multi-line field, which this reader rejects.
  if(quoted)throw new InvalidDataException("Çok satırlı veya kapanmamış CSV alanı desteklenmiyor.");v.Add(sb.ToString());return v.ToArray();}
 internal static string Report(string title,string content){
  // The JSON sibling uses the same random name as the HTML file. Both files get the masked,
  // TechnicalLanguage-processed title and content.
  string path=Path.Combine(DataPaths.Folder("Reports"),"report-"+Guid.NewGuid().ToString("N")+".html");title=TechnicalLanguage.Text(DataPaths.Mask(title));content=TechnicalLanguage.Text(DataPaths.Mask(content));File.WriteAllText(Path.ChangeExtension(path,"json"),JsonSerializer.Serialize(new{title,content,date=DateTimeOffset.Now},new JsonSerializerOptions{WriteIndented=true}),System.Text.Encoding.UTF8);
  File.WriteAllText(path,ReportMarkup(title,content,Words.Tr),System.Text.Encoding.UTF8);return path;}
 /// <summary>
 /// The title and content are masked again and HTML-encoded, so report text cannot inject markup.
 /// The pre-wrap style keeps the content's line breaks.
 /// </summary>
 internal static string ReportMarkup(string title,string content,bool tr)=>"<!doctype html><html lang='"+(tr?"tr":"en")+"'><meta charset='utf-8'><title>DALSARIX PC Optimizer Pro</title><style>body{font:16px/1.6 Segoe UI;background:#17191d;color:#f4f1ee;max-width:1050px;margin:3em auto;padding:0 24px;white-space:pre-wrap;overflow-wrap:anywhere}h1{border-bottom:3px solid #6e1f32;padding-bottom:16px}</style><h1>"+System.Net.WebUtility.HtmlEncode(DataPaths.Mask(title))+"</h1><p>"+System.Net.WebUtility.HtmlEncode(DataPaths.Mask(content))+"</p></html>";
 internal static string Inventory()
 {System.Text.StringBuilder sb=new();Version v=Environment.OSVersion.Version;string family=v.Major==10&&v.Build>=22000?"Windows 11":v.Major==10&&v.Build>=10240?"Windows 10":"Windows sürümü belirsiz";sb.AppendLine($"İşletim sistemi: {family}; Windows çekirdeği {RuntimeInformation.OSDescription} / {RuntimeInformation.OSArchitecture}");
  sb.AppendLine("Windows 10 Home/Pro kullanıyorsanız: genel destek 14.10.2025'te sona erdi; ESU ve LTSC koşulları farklıdır.");
  sb.AppendLine($"CPU: {Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")??"Bilinmiyor"}; mantıksal işlemci: {Environment.ProcessorCount}");
  try{using RegistryKey? key=Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");sb.AppendLine("CPU modeli: "+(key?.GetValue("ProcessorNameString")?.ToString()??"Bilinmiyor"));}catch{sb.AppendLine("CPU modeli: Bilinmiyor");}
  // The struct's Length must be set before the call. Byte totals are divided by 2^30 to give GB.
  MemoryStatus mem=new(){Length=(uint)Marshal.SizeOf<MemoryStatus>()};sb.AppendLine(GlobalMemoryStatusEx(ref mem)?$"RAM: {mem.TotalPhys/1073741824d:F1} GB, boş: {mem.AvailPhys/1073741824d:F1} GB":"RAM: Bilinmiyor");
  // Two system-time samples 500 ms apart give the load. The kernel time includes idle time, so
  // usage = 1 - idle/(kernel+user). Idle 300, kernel 400 and user 100 give 40%.
  if(GetSystemTimes(out long i1,out long k1,out long u1)){Thread.Sleep(500);if(GetSystemTimes(out long i2,out long k2,out long u2)){long total=(k2-k1)+(u2-u1);if(total>0)sb.AppendLine($"CPU kullanımı (500 ms sistem örneği): {100*(1-(double)(i2-i1)/total):F1}%");}}
  DisplayDevice display=new(){Size=Marshal.SizeOf<DisplayDevice>()};uint i=0;HashSet<string>seen=new(StringComparer.OrdinalIgnoreCase);
  // The struct is recreated with Size before each call, and the index advances until the call
  // fails. Only entries with the lowest state bit set are listed, and names are deduplicated.
  // Drives that are not ready or that throw are skipped.
  while(EnumDisplayDevices(null,i++,ref display,0)){if((display.StateFlags&1)!=0&&seen.Add(display.DeviceString))sb.AppendLine("Ekran bağdaştırıcısı: "+display.DeviceString);display=new(){Size=Marshal.SizeOf<DisplayDevice>()};}foreach(DriveInfo drive in DriveInfo.GetDrives().Where(x=>x.DriveType==DriveType.Fixed))try{if(drive.IsReady)sb.AppendLine($"Disk birimi: {drive.Name} boş {drive.AvailableFreeSpace/1073741824d:F1} GB; SSD/HDD türü: Bilinmiyor");}catch{}
  sb.AppendLine(Hardware.Describe());
  // ReadGameMode can throw on a non-DWORD value or on registry errors, and the inventory reports
  // that as unreadable.
  try{(bool exists,int? value)=ReadGameMode();sb.AppendLine("Game Mode kayıt değeri: "+(exists?value.ToString():"Bilinmiyor (kayıt yok)"));}catch{sb.AppendLine("Game Mode: Okunamadı");}
  return sb.ToString();}
 /// <summary>
 /// The field order and types follow the Win32 MEMORYSTATUSEX layout that GlobalMemoryStatusEx
 /// fills.
 /// </summary>
 struct MemoryStatus{public uint Length,MemoryLoad;public ulong TotalPhys,AvailPhys,TotalPageFile,AvailPageFile,TotalVirtual,AvailVirtual,AvailExtendedVirtual;}
 /// <summary>
 /// The fixed string sizes and Unicode charset follow the Win32 DISPLAY_DEVICE layout used by
 /// EnumDisplayDevices.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct DisplayDevice{public int Size;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]public string? DeviceName;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]public string? DeviceString;public int StateFlags;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]public string? DeviceID,DeviceKey;}
 [DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern bool EnumDisplayDevices(string? device,uint number,ref DisplayDevice display,uint flags);
 [DllImport("kernel32.dll",SetLastError=true)]static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetSystemTimes(out long idle,out long kernel,out long user);
}
