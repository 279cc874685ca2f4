/*
 * Offers, applies and rolls back a single switch of the active power plan from Previous to Target.
 * Preview decides whether the action exists. Apply rechecks the same conditions at run time.
 * Restore accepts only a journal entry that matches the fixed kind, key and GUIDs, and writes only
 * when the plan is still Target.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PCOptimizer;
internal static class AcceptedPowerPlan
{
    internal const string Kind = "PowerPlan";
    internal const string Key = "Windows/AcceptedPowerPlan";
    internal static readonly Guid Previous = new("a1b2c3d4-1111-4222-8333-444455556666");
    internal static readonly Guid Target = new("381b4222-f694-41f0-9685-ff5bb260df2e");

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadFriendlyName(nint root, ref Guid scheme, nint subgroup, nint setting, nint buffer, ref uint length);

    /// <summary>
    /// Eligible only in General or Custom mode, on build 22000 or later, on AC power, and only
    /// when the active plan is exactly Previous.
    /// </summary>
    internal static bool Eligible(OptimizationMode mode, int build, string power, string active) =>
        (mode is OptimizationMode.General or OptimizationMode.Custom) && build >= 22000 && power == "Ac" && Guid.TryParse(active, out Guid a) && a == Previous;

    internal static bool OnAc => SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online;

    internal static bool Available(Guid id)
    {
        uint length = 0;
        // A length query with a zero buffer counts as available when status is 0 or 234 and a
        // nonzero length is reported.
        uint status = PowerReadFriendlyName(0, ref id, 0, 0, 0, ref length);
        return (status == 0 || status == 234) && length != 0;
    }

    /// <summary>
    /// Returns null, so no action is offered, when the package is restricted, the machine is not
    /// eligible, or either plan is unavailable.
    /// </summary>
    internal static PlanAction? Preview(OptimizationMode mode, string power, string active) =>
        PackageSafety.Restricted || !Eligible(mode, Environment.OSVersion.Version.Build, power, active)
            || !Available(Target) || !Available(Previous) ? null :
        new(Key, "Dengeli güç planına geç", "Switch to Balanced power plan",
            "Prizde etkin özel plandan Dengeli’ye geçer. Güç tüketimi ve davranışı değişebilir.",
            "Switches the active custom plan to Balanced on AC. Power use and behavior may change.",
            false, Kind, "", Previous.ToString(), Target.ToString(),
            () => PowerPlan.Active().ToString(), Apply,
            () => RestoreNative(allowWrite: true),
            null, null, false);

    private static void Apply()
    {
        // Conditions may have changed since the preview, so they are checked again before the
        // agreement and the write.
        if (!OnAc || !Available(Target) || !Available(Previous) || PowerPlan.Active() != Previous)
            throw new PlanPreconditionException("POWER_PRECONDITION_CHANGED");
        UserAgreement.RequireAccepted();
        PowerPlan.Set(Target);
    }

    internal static bool Restore(PlanProof proof)
    {
        if (proof.Kind != Kind || proof.Key != Key || proof.Payload != ""
            || !Guid.TryParse(proof.Before, out Guid before) || before != Previous
            || !Guid.TryParse(proof.Desired, out Guid desired) || desired != Target)
            throw new InvalidDataException("Unexpected accepted power-plan journal");
        // Prepared allows only a check; the other listed states may write, and unknown states
        // return false.
        return proof.State switch
        {
            "Prepared" => RestoreNative(allowWrite: false),
            "Applying" or "AppliedVerified"
                or "CriticalNeedsReview" or "RollbackFailed" => RestoreNative(allowWrite: true),
            _ => false
        };
    }

    private static bool RestoreNative(bool allowWrite)
    {
        Guid active = PowerPlan.Active();
        if (active == Previous)
            return true;
        // Writes only when the active plan is exactly Target, so a plan chosen some other way is
        // left alone; the result is confirmed by reading it again.
        if (!allowWrite || active != Target || !Available(Previous))
            return false;
        PowerPlan.Set(Previous);
        return PowerPlan.Active() == Previous;
    }
}
