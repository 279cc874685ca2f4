/*
 * Reports how much data the app keeps in its Reports, Logs, Backups and Exports folders. It also
 * writes a masked support summary as JSON into Exports, and saves and loads test history records
 * under Logs\TestHistory. All file contents go through PhysicalGpuValidation.Save and Load.
 */
using System.Text.Json;
namespace PCOptimizer.Presentation;
internal static class PrivacyStore {
	/// <summary>
	/// Each row carries the folder's total bytes and file count, summed over every nested file that
	/// Enumerate yields.
	/// </summary>
	internal static List<CategoryRow> Categories (UiCatalog t)=>new[]{"Reports","Logs","Backups","Exports"}.Select (name=>{var folder=DataPaths.Folder(name);var files=Enumerate(folder).ToArray();return new CategoryRow(t,name,files.Sum(f=>f.Length),files.Length,folder);}).ToList();
	/// <summary>
	/// Validates the root, then walks it recursively, skipping files and directories flagged as
	/// reparse points so linked targets are not counted. Each subdirectory is validated again when
	/// the recursion reaches it.
	/// </summary>
	private static IEnumerable<FileInfo> Enumerate (string root) {
		SafeCleanup.ValidateRoot (root); foreach (var file in new DirectoryInfo(root).EnumerateFiles()) if ((file.Attributes&FileAttributes.ReparsePoint)==0) yield return file;
		foreach (var directory in new DirectoryInfo(root).EnumerateDirectories()) if ((directory.Attributes&FileAttributes.ReparsePoint)==0) foreach (var item in Enumerate(directory.FullName)) yield return item;
	}
	/// <summary>
	/// The proofs are materialized once, so the summary and the change-log bundle see the same
	/// attempts. Each export gets a random file name.
	/// </summary>
	internal static string ExportSummary (DeviceSnapshot snapshot,IEnumerable<PlanProof> proofs) {
		string path=Path.Combine(DataPaths.Folder("Exports"),"support-"+Guid.NewGuid().ToString("N")+".json");var attempts=proofs.ToArray();
		PhysicalGpuValidation.Save(path,new{summary=SummaryPayload(snapshot,attempts),bundle=ChangeLog.Bundle(attempts,ChangeLog.ReadGpuEntries(),ChangeLog.ReadAll())});return path;
	}
	/// <summary>
	/// Device strings pass through DataPaths.Mask. Before and after states appear only as hashes,
	/// and a missing After gives a null AfterSha.
	/// </summary>
	internal static object SummaryPayload(DeviceSnapshot snapshot,IEnumerable<PlanProof>proofs)=>new{
		LocalOnly="REDACTED_LOCAL_SUMMARY_NO_UPLOAD",Cpu=DataPaths.Mask(snapshot.Cpu),Os=DataPaths.Mask(snapshot.Os),
		Disks=snapshot.Disks.Select(d=>new{Name=DataPaths.Mask(d.Name),Media=DataPaths.Mask(d.Media),Bus=DataPaths.Mask(d.Bus)}),
		Gpus=snapshot.Gpus.Select(g=>new{Vendor=DataPaths.Mask(g.Vendor),Device=DataPaths.Mask(g.Device),Driver=DataPaths.Mask(g.Driver),Feature=DataPaths.Mask(g.Feature),Stage=g.Stage.ToString(),g.WriteEnabled}),
		Attempts=proofs.Select(p=>new{p.Id,p.Mode,p.Kind,p.State,p.Created,Issue=p.Issue==null?null:new{p.Issue.Code,p.Issue.Stage,p.Issue.NativeError},BeforeSha=OptimizationPlan.Hash(p.Before),AfterSha=p.After==null?null:OptimizationPlan.Hash(p.After)}),Rollback="NO-GO"};
	/// <summary>
	/// Creates the folder on every access, then validates it.
	/// </summary>
	internal static string TestFolder {get{ string root=Path.Combine(DataPaths.Folder("Logs"),"TestHistory");Directory.CreateDirectory(root);SafeCleanup.ValidateRoot(root);return root;}}
	/// <summary>
	/// Reads under DataPaths.Root without creating anything and returns an empty array when the
	/// folder is absent. Only top-level *.json files are loaded.
	/// </summary>
	internal static TestEvent[] Tests () { string root=Path.Combine(DataPaths.Root,"Logs","TestHistory");return Directory.Exists(root)?Directory.EnumerateFiles(root,"*.json").Select(f=>PhysicalGpuValidation.Load<TestEvent>(f)).ToArray():Array.Empty<TestEvent>(); }
	/// <summary>
	/// Each event is saved as its Id plus ".json", so two events with the same Id target the same
	/// file.
	/// </summary>
	internal static void SaveTest (TestEvent e) => PhysicalGpuValidation.Save(Path.Combine(TestFolder,e.Id+".json"),e);
}
