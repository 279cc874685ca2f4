/*
 * Collects a device snapshot from WMI queries, kernel32 and user32 calls, drive enumeration and a
 * separate telemetry worker process, then hashes the hardware and OS facts into a fingerprint.
 * Read drives everything. Each source sits in its own try block, so a failure adds a ReadIssue,
 * and for most sources a line in the problems text, while the remaining sources are still read.
 * The cancellation token is checked only between groups of reads, never inside a running query.
 * ReadDisplays feeds Read but is also callable on its own.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace PCOptimizer.Presentation;

internal static class CompatibilityDetector {
	/// <summary>
	/// The sequential Unicode layout with fixed 32-character strings lets the struct pass by ref to
	/// EnumDisplaySettings. Size must be set to Marshal.SizeOf before every call, which
	/// ReadDisplays does each time it creates the struct.
	/// </summary>
	[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct DisplayMode {
		[MarshalAs (UnmanagedType.ByValTStr, SizeConst = 32)] internal string Device; internal ushort Spec,Driver,Size,Extra; internal uint Fields; internal int X,Y; internal uint Orientation,Fixed;
		internal short Color,Duplex,Resolution,TT,Collate; [MarshalAs (UnmanagedType.ByValTStr, SizeConst = 32)] internal string Form;
		internal ushort Pixels; internal uint Bits,Width,Height,Flags,Frequency,ICMMethod,ICMIntent,Media,Dither,Reserved1,Reserved2,PanningWidth,PanningHeight;
	}
	/// <summary>
	/// Length must hold the struct size before GlobalMemoryStatusEx is called, as Read sets it.
	/// </summary>
	[StructLayout (LayoutKind.Sequential)] private struct Memory { internal uint Length,Load; internal ulong Total,Available,Page,AvailablePage,Virtual,AvailableVirtual,Extended; }
	[StructLayout (LayoutKind.Sequential)] private struct Power { internal byte Ac,Flag,Percent,Reserved; internal uint Remaining,Full; }
	[DllImport ("kernel32.dll")] private static extern bool GlobalMemoryStatusEx (ref Memory value);
	[DllImport ("kernel32.dll")] private static extern bool GetSystemPowerStatus (out Power value);
	[DllImport ("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettings (string device, int mode, ref DisplayMode result);
	/// <summary>
	/// Runs a WQL query in the given scope with a 3-second timeout and maps each returned object
	/// through the callback, disposing each object afterwards. Callbacks used only for their side
	/// effects return an empty string. Exceptions from connecting or enumerating propagate to the
	/// caller's try block.
	/// </summary>
	private static string[] Query (string scope, string query, Func<ManagementObject,string> value) {
		var search=new ManagementScope (scope); var objectQuery=new ObjectQuery (query); var options=new System.Management.EnumerationOptions {Timeout=TimeSpan.FromSeconds (3),ReturnImmediately=true};
		using var searcher=new ManagementObjectSearcher (search,objectQuery,options); using var collection=searcher.Get(); var result=new List<string>();
		foreach (ManagementObject o in collection) using (o) result.Add (value (o)); return result.ToArray();
	}
	internal static DeviceSnapshot Read (CancellationToken token) {
		var read=new List<ReadIssue>(); double?cpuUsage=null;
		string?plan=null; try { plan=PowerPlan.Active().ToString(); } catch(Exception error){read.Add(ReadIssue.From("PowerPlan",error));}
		// The callback stores the _Total percentage only when it is finite and within 0 to 100, so
		// an out-of-range reading leaves cpuUsage null instead of failing.
		try {Query (@"root\cimv2","SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'",
			o => {double value=Convert.ToDouble (o["PercentProcessorTime"]);if(double.IsFinite(value)&&value>=0&&value<=100)cpuUsage=value;return "";});} catch(Exception error){read.Add(ReadIssue.From ("CpuUsage",error));}
		string cpu="—",os=RuntimeInformation.OSDescription,chassis="Unknown";var disks=new List<DiskFact>();var volumes=new List<VolumeFact>();var problems=new StringBuilder();
		// Several processors are joined with " / ", so two sockets give "Name A / Name B", and a
		// missing name becomes "—".
		try { cpu=string.Join (" / ", Query (@"root\cimv2","SELECT Name FROM Win32_Processor",o => o["Name"]?.ToString()?.Trim() ?? "—")); }
		catch(Exception error){problems.AppendLine ("CPU: "+error.GetType().Name);read.Add(ReadIssue.From ("Cpu",error));}
		token.ThrowIfCancellationRequested();
		try { os=string.Join (" / ", Query (@"root\cimv2","SELECT Caption,Version FROM Win32_OperatingSystem",o => $"{o["Caption"]} ({o["Version"]})")); }
		catch(Exception error){problems.AppendLine ("OS: "+error.GetType().Name);read.Add(ReadIssue.From ("Os",error));}
		// Media and bus codes outside the listed values become "—". A missing property is read as
		// 0, which also maps to "—".
		try { Query (@"root\Microsoft\Windows\Storage","SELECT FriendlyName,MediaType,BusType FROM MSFT_PhysicalDisk",o => {
			int media=Convert.ToInt32 (o["MediaType"]??0),bus=Convert.ToInt32 (o["BusType"]??0);string storageMedia=media switch{3=>"HDD",4=>"SSD",5=>"SCM",_=>"—"};
			string storageBus=bus switch{11=>"SATA",7=>"USB",17=>"NVMe",_=>"—"};
			disks.Add(new DiskFact (o["FriendlyName"]?.ToString()??"—",storageMedia,storageBus)); return "";}); }
		catch(Exception error){problems.AppendLine ("Storage: "+error.GetType().Name);read.Add(ReadIssue.From ("Storage",error));}
		// Each enclosure's ChassisTypes array is joined into a comma string and then split again.
		// If any value across all enclosures is in the listed set, the result is "ReportedLaptop".
		// Otherwise it is "ReportedDesktop", including when no enclosure is returned at all.
		try { chassis=Query (@"root\cimv2","SELECT ChassisTypes FROM Win32_SystemEnclosure",
			o => string.Join(",",(o["ChassisTypes"] as ushort[]??Array.Empty<ushort>())))
			.SelectMany(s=>s.Split(',')).Any(s=>int.TryParse(s,out int v)&&new[]{8,9,10,11,12,14,18,21,30,31,32}.Contains(v))?"ReportedLaptop":"ReportedDesktop";}
		catch(Exception error){problems.AppendLine ("Chassis: "+error.GetType().Name);read.Add(ReadIssue.From ("Chassis",error));}
		// Only drives accepted by LocalPathPolicy.ReadyFixed are listed, with sizes converted from
		// bytes to GiB. A failing drive is skipped, and only the first such failure is recorded as
		// a "Volumes" issue.
		foreach (var drive in DriveInfo.GetDrives()) {
			try { if (LocalPathPolicy.ReadyFixed (drive.DriveType,()=>drive.IsReady))
				volumes.Add (new VolumeFact (drive.Name,drive.AvailableFreeSpace/1024.0/1024/1024,drive.TotalSize/1024.0/1024/1024)); }
			catch(Exception error){if(!read.Any(i=>i.Item=="Volumes"))read.Add(ReadIssue.From ("Volumes",error));}
		}
		// If GlobalMemoryStatusEx fails, total and available memory are reported as 0 in the
		// snapshot.
		token.ThrowIfCancellationRequested(); var memory=new Memory{Length=(uint)Marshal.SizeOf<Memory>()}; bool hasMemory=GlobalMemoryStatusEx (ref memory);
		// An Ac value of 1 gives "Ac" and 0 gives "Battery". Any other value, or a failed call,
		// gives "Unknown".
		string power=GetSystemPowerStatus (out var pw)?pw.Ac==1?"Ac":pw.Ac==0?"Battery":"Unknown":"Unknown";
		IReadOnlyList<GpuFeature>gpus; try{gpus=GpuAdapters.ReadRowsIsolated();}catch(Exception error){gpus=Array.Empty<GpuFeature>();problems.AppendLine ("GPU: "+error.GetType().Name);read.Add(ReadIssue.From ("Gpu",error));}
		token.ThrowIfCancellationRequested();
		// The worker's text output is appended to problems as is, next to any error lines.
		try{problems.AppendLine (ReadTelemetry());}catch(Exception error){problems.AppendLine ("Telemetry: "+error.GetType().Name);read.Add(ReadIssue.From ("Telemetry",error));}
		var displays=ReadDisplays();
		// Volumes, displays, memory, load and the power source are left out, so the fingerprint
		// follows hardware and OS only. GPUs with an "Unknown" device are dropped, and the rest are
		// deduplicated and sorted so adapter order does not change the hash.
		var fingerprint=OptimizationPlan.Hash(JsonSerializer.Serialize(new{cpu,os,chassis,disks,gpus=gpus.Where(x=>x.Device!="Unknown").Select(g=>new{g.Vendor,g.Device,g.Driver}).Distinct().OrderBy(g=>g.Vendor).ThenBy(g=>g.Device).ToArray()}));
		// Memory is converted from bytes to GiB, so 17179869184 bytes becomes 16.0.
		return new DeviceSnapshot (cpu,os,hasMemory?memory.Total/1024.0/1024/1024:0,hasMemory?memory.Available/1024.0/1024/1024:0,power,chassis,disks,volumes,displays,gpus,problems.ToString (),fingerprint,cpuUsage,plan,read);
	}

	/// <summary>
	/// For each screen, reads the current mode at index -1, then enumerates mode indexes 0 to 511
	/// until the call fails. It keeps distinct width, height and frequency triples that have a
	/// positive size and a frequency above 1. If index 511 still succeeds, the list is marked as
	/// reaching the 512-entry limit. Each screen yields one two-line string: the current mode, then
	/// the sorted modes.
	/// </summary>
	internal static List<string> ReadDisplays () {
		var result=new List<string>();foreach(var screen in Screen.AllScreens){var mode=new DisplayMode{Size=(ushort)Marshal.SizeOf<DisplayMode>()};
			string current=EnumDisplaySettings(screen.DeviceName,-1,ref mode)?$"{mode.Width} × {mode.Height} · {mode.Frequency} Hz":Words.T("Etkin mod okunamadı","Current mode unavailable");
			var modes=new HashSet<(uint,uint,uint)>();bool more=false;for(int i=0;i<512;i++){mode=new DisplayMode{Size=(ushort)Marshal.SizeOf<DisplayMode>()};if(!EnumDisplaySettings(screen.DeviceName,i,ref mode))break;if(mode.Width>0&&mode.Height>0&&mode.Frequency>1)modes.Add((mode.Width,mode.Height,mode.Frequency));if(i==511)more=true;}
			string supported=string.Join(", ",modes.OrderBy(m=>m.Item1).ThenBy(m=>m.Item2).ThenBy(m=>m.Item3).Select(m=>$"{m.Item1}×{m.Item2}@{m.Item3}Hz"));
			result.Add(current+Environment.NewLine+Words.T("Windows'un bildirdiği modlar: ","Modes reported by Windows: ")+(supported.Length==0?Words.T("Okunamadı","Unavailable"):supported)+(more?Words.T(" (512 giriş sınırı)"," (512-entry limit)"):""));}
		return result;
	}

	/// <summary>
	/// Starts this executable again with --telemetry-read and a fresh file path in the Reports
	/// folder, waits up to 10 seconds and returns the file's text. A timeout kills the worker and
	/// throws TimeoutException. A nonzero exit code or a file larger than 1 MiB throws IOException.
	/// </summary>
	private static string ReadTelemetry () {
		string result=Path.Combine (DataPaths.Folder ("Reports"),"telemetry-"+Guid.NewGuid ().ToString ("N")+".txt");
		var startInfo=new ProcessStartInfo (Application.ExecutablePath){UseShellExecute=false,CreateNoWindow=true};
		startInfo.ArgumentList.Add("--telemetry-read");startInfo.ArgumentList.Add(result);
		using var process=Process.Start (startInfo)??throw new IOException ("Telemetry worker unavailable");
		// The output file is read once and then removed, whatever the outcome.
		try{
		if(!process.WaitForExit (10_000)){process.Kill();throw new TimeoutException ("Telemetry worker timeout; no driver writes");}
		// FileInfo.Length throws if the worker exited with 0 without creating the file, and that
		// exception also reaches the caller.
		if(process.ExitCode!=0||new FileInfo(result).Length>1_048_576)throw new IOException("Telemetry read unavailable");return File.ReadAllText (result);
		}finally{try{File.Delete(result);}catch(Exception error) when (error is IOException or UnauthorizedAccessException){}}
	}
}
