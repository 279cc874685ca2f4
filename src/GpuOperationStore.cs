namespace PCOptimizer;

/// <summary>
/// The journals of per-game NVIDIA operations (GpuTransactionManager). Reading never creates the
/// folder. A journal that cannot be read counts as pending, so a damaged one still blocks new
/// changes.
/// </summary>
internal static class GpuOperationStore
{
    internal static string Folder => Path.Combine(DataPaths.Root, "Backups", "GpuOperations");

    private static IEnumerable<string> Journals() => Directory.Exists(Folder) ? Directory.EnumerateFiles(Folder, "*.json") : [];

    internal static int PendingCount() => Journals().Count(path =>
    {
        try { return PhysicalGpuValidation.Load<GpuTransaction>(path).State is not ("Verified" or "Restored" or "FailedOriginalConfirmed" or "NoChangeRecovered"); }
        catch { return true; }
    });

    internal static string History() => Directory.Exists(Folder)
        ? string.Join("\r\n", Journals().Take(500).Select(path =>
        {
            try { var j = PhysicalGpuValidation.Load<GpuTransaction>(path); return $"{j.Id} | {DataPaths.Mask(j.Backend)} | {j.State} | {j.Created}"; }
            catch { return Path.GetFileNameWithoutExtension(path) + " | CriticalNeedsReview"; }
        }))
        : Words.T("GPU işlem kaydı yok.", "No GPU operation records.");
}
