/*
 * Pairs a setup package with its state, plus an optional exit code and a still-listed flag.
 */
namespace PCOptimizer;

internal sealed record SetupPlanRow(
    SetupPackage Package,
    SetupState State,
    int? ExitCode = null,
    bool StillListed = false);
