/*
 * Adapts a Drs instance to IDrsSession, turning its profile and setting results into DrsProfile
 * and DrsValue records and passing writes, save and dispose through.
 */
namespace PCOptimizer;

using static NvidiaGameSettings;

/// <summary>Marshaling-only NVIDIA boundary.</summary>
internal sealed class NvapiDrsSession : IDrsSession
{
    private readonly Drs drs = new();
    /// <summary>
    /// Null when Drs finds no profile; otherwise its metadata, GPU mask and application count.
    /// </summary>
    public DrsProfile? FindProfile(string executable)
        => drs.FindProfile(executable) is var identity && identity.HasValue
            ? new(identity.Value.Metadata, identity.Value.GpuMask, identity.Value.ApplicationCount) : null;
    public DrsValue GetSetting(uint id) { var v = drs.GetSetting(id); return new(v.Defined, v.Value); }
    public uint[] AvailableValues(uint id) => drs.Values(id);
    public void SetSetting(uint id, uint value) => drs.Set(id, value);
    public void DeleteSetting(uint id) => drs.Delete(id);
    public void Save() => drs.Save();
    public void Dispose() => drs.Dispose();
}
