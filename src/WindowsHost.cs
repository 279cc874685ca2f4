namespace PCOptimizer;

/// <summary>
/// The facts about this PC that decide which documented Windows settings apply.
/// </summary>
internal sealed record WindowsHost(int Build, bool Laptop, bool OnAc, bool Administrator, int GpuCount, bool ValidGame, bool PowerKnown);
