/*
 * Immutable records carrying profile, setting value, game row and probe results between the NVIDIA
 * layers.
 */
namespace PCOptimizer;

internal sealed record DrsProfile(string Identity, uint GpuMask, int AppCount);
internal sealed record DrsValue(bool Defined, uint Value);
internal sealed record NvidiaGameRow(string Game, string Status);
internal sealed record NvidiaGameProbe(NvidiaGameStatus Status, string Reason, string State, string Context = "");
