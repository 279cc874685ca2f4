using System.Globalization;
using PCOptimizer.Presentation;

namespace PCOptimizer;

/// <summary>
/// The window minimize/restore animation as an accepted Windows row, like AcceptedPowerPlan:
/// offered in General and Custom while the animation is on (the Gaming plan carries it among the
/// performance rows), applied only from the value shown, and undone only from the value it set.
/// </summary>
internal static class AcceptedAnimation
{
    internal const string Kind = "WindowAnimation";
    internal const string Key = "Windows/WindowAnimation";

    internal static PlanAction? Preview(OptimizationMode mode)
    {
        if (PackageSafety.Restricted || mode is not (OptimizationMode.General or OptimizationMode.Custom)) return null;
        var system = new NativePerformanceSystem();
        if (system.ReadAnimation() != 1) return null;
        var (title, why) = (UiCatalog.Entries["AnimationTitle"], UiCatalog.Entries["AnimationReason"]);
        return new(Key, title.Tr, title.En, why.Tr, why.En, false, Kind, "", "1", "0",
            () => system.ReadAnimation().ToString(CultureInfo.InvariantCulture),
            () =>
            {
                UserAgreement.RequireAccepted();
                system.RequireWritable();
                if (system.ReadAnimation() != 1) throw new PlanPreconditionException("ANIMATION_CHANGED");
                system.SetAnimation(0, true);
            },
            () => RestoreNative(system, allowWrite: true));
    }

    internal static bool Restore(PlanProof proof)
    {
        if (proof.Kind != Kind || proof.Key != Key || proof.Payload != "" || proof.Before != "1" || proof.Desired != "0")
            throw new InvalidDataException("Unexpected window animation journal");
        // In "Prepared" the value was never written, so it is only checked.
        return proof.State switch
        {
            "Prepared" => RestoreNative(new NativePerformanceSystem(), allowWrite: false),
            "Applying" or "AppliedVerified" or "CriticalNeedsReview" or "RollbackFailed" => RestoreNative(new NativePerformanceSystem(), allowWrite: true),
            _ => false
        };
    }

    /// <summary>Writes only while the animation is still off, as this row left it.</summary>
    private static bool RestoreNative(NativePerformanceSystem system, bool allowWrite)
    {
        var current = system.ReadAnimation();
        if (current == 1) return true;
        if (!allowWrite || current != 0) return false;
        system.SetAnimation(1, true);
        return system.ReadAnimation() == 1;
    }
}
