/*
 * Builds the Turkish inventory text one section at a time. Each WMI section runs through Query and
 * is wrapped by Add, which turns any exception into that section's fallback line, so a failing
 * source costs only its own line. The active power plan is read outside Add with its own catch
 * because it is a single value. The sections are joined by line breaks in a fixed order:
 * processor, GPUs, disks, chassis, battery, power plan, GPU load and temperature.
 */
using System.Management;
using System.Text.RegularExpressions;

namespace PCOptimizer;

/// <summary>
/// The WMI part of the inventory: processor, GPUs, physical disks, chassis, battery, active power
/// plan, GPU 3D load and temperature. Never throws: a source that cannot be read gives its
/// fallback line, since Engine.Inventory does not catch.
/// </summary>
internal static class Hardware
{
    private static List<T> Query<T>(string scope, string query, Func<ManagementBaseObject, T> value)
    {
        // Each WMI enumeration step waits at most 3 seconds, so a stalled provider ends in an
        // exception that Add catches.
        var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(3), ReturnImmediately = true };
        using var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query), options);
        using var collection = searcher.Get();
        var values = new List<T>();
        // The projection runs before each object is disposed, so the lambda must copy the values
        // it needs into T.
        foreach (ManagementBaseObject o in collection) using (o) values.Add(value(o));
        return values;
    }

    private static void Add(List<string> lines, Func<IEnumerable<string>> read, string fallback)
    {
        // AddRange enumerates inside the try, so a failure in a lazy LINQ chain built on Query is
        // also caught here.
        try { lines.AddRange(read()); }
        catch (Exception) { lines.Add(fallback); }
    }

    internal static string Describe()
    {
        const string Cim = @"root\cimv2", NoWmi = "(WMI erişimi yok)";
        var lines = new List<string>();
        Add(lines, () => Query(Cim, "SELECT Name,NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor",
            o => $"İşlemci: {o["Name"]?.ToString()?.Trim()}; çekirdek: {o["NumberOfCores"]}; mantıksal: {o["NumberOfLogicalProcessors"]}"), "İşlemci: " + NoWmi);
        Add(lines, () =>
        {
            var gpus = Query(Cim, "SELECT Name,AdapterCompatibility,DriverVersion FROM Win32_VideoController",
                o => $"GPU: {o["Name"]}; üretici: {o["AdapterCompatibility"]}; sürücü: {o["DriverVersion"]}; ayrık/entegre: doğrulanmadı").ToList();
            // With two controllers the section has three lines: one per GPU plus this warning.
            if (gpus.Count > 1) gpus.Add("Birden çok GPU bildirildi; oyun için gerçek GPU eşlemesi ayrıca ölçülmelidir.");
            return gpus;
        }, "GPU: " + NoWmi);
        Add(lines, () => Query(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName,MediaType,BusType FROM MSFT_PhysicalDisk", o =>
        {
            // A missing property becomes 0 and shows as "Bilinmiyor"; MediaType 4 shows as SSD.
            string media = Convert.ToInt32(o["MediaType"] ?? 0) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Bilinmiyor" };
            string bus = Convert.ToInt32(o["BusType"] ?? 0) switch { 11 => "SATA", 7 => "USB", 17 => "NVMe", 10 => "SAS", 8 => "RAID", _ => "Bilinmiyor" };
            return $"Fiziksel disk: {o["FriendlyName"]}; tür: {media}; veri yolu: {bus}";
        }), "Fiziksel disk: (Storage WMI erişimi yok)");
        Add(lines, () =>
        {
            // Each enclosure's array is joined and split back into numbers; an empty array gives
            // "", which parses as 0.
            var types = Query(Cim, "SELECT ChassisTypes FROM Win32_SystemEnclosure", o => string.Join(",", o["ChassisTypes"] as ushort[] ?? []))
                .SelectMany(s => s.Split(',')).Select(s => int.TryParse(s, out int v) ? v : 0);
            // Any one listed code marks a laptop; no match, including no enclosure rows, gives
            // "Masaüstü".
            return ["Kasa: " + (types.Any(v => new[] { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 }.Contains(v)) ? "Dizüstü/taşınabilir" : "Masaüstü") + " (üreticinin WMI bildirimi; kesin olmayabilir)"];
        }, "Kasa: " + NoWmi);
        Add(lines, () =>
        {
            var batteries = Query(Cim, "SELECT EstimatedChargeRemaining FROM Win32_Battery", o => $"Güç: pil: %{o["EstimatedChargeRemaining"]}").ToList();
            // One line per battery; with no Win32_Battery rows the section says there is no
            // battery.
            return batteries.Count > 0 ? batteries : ["Güç: Pil yok"];
        }, "Güç: " + NoWmi);
        try { lines.Add("Etkin güç planı GUID: " + PowerPlan.Active()); }
        catch (Exception) { lines.Add("Etkin güç planı GUID: Ölçülemedi"); }
        // Engine instances are named "pid_N_luid_0xH_0xL_phys_0_eng_N_engtype_3D"; the 3D load is
        // summed per adapter LUID.
        Add(lines, () => Query(Cim, "SELECT Name,UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine",
                o => (Match: Regex.Match(o["Name"]?.ToString() ?? "", @"luid_(0x[0-9A-Fa-f]+_0x[0-9A-Fa-f]+)_.*engtype_3D$"), Load: Convert.ToDouble(o["UtilizationPercentage"] ?? 0)))
            .Where(e => e.Match.Success).GroupBy(e => e.Match.Groups[1].Value, e => e.Load)
            .Select(g => $"GPU 3D motoru: %{g.Sum():F0} adaptör LUID {g.Key} (anlık; LUID/adaptör adı eşleşmesi doğrulanmadı)")
            .DefaultIfEmpty("GPU kullanımı: aktif 3D örneği yok veya ölçülemedi."), "GPU kullanımı: " + NoWmi);
        Add(lines, () =>
        {
            // The value is in tenths of a kelvin: 3232 becomes 323.2 K, about 50 °C.
            var zones = Query(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature",
                o => $"Sıcaklık sensörü: {Convert.ToDouble(o["CurrentTemperature"]) / 10 - 273.15:F1} °C (CPU/GPU sensörü olduğu doğrulanmadı)").ToList();
            // Zero thermal zones is not an error, so the fallback line is returned directly.
            return zones.Count > 0 ? zones : ["Sıcaklık sensörü: Ölçülemedi"];
        }, "Sıcaklık sensörü: Ölçülemedi");
        return string.Join(Environment.NewLine, lines);
    }
}
