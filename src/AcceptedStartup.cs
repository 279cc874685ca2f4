/*
 * Builds and reverses a journaled action that removes one verified startup entry. Create stores
 * the entry's JSON as both payload and before-state with "null" as desired state. Apply removes
 * the entry only after the session, identity and value checks pass. Restore rewrites the entry
 * only when it is absent and still verified.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace PCOptimizer;
internal static class AcceptedStartup
{
    internal const string Kind = "VerifiedStartup";
    internal const string Prefix = Kind + "/";

    internal static PlanAction? Create(StartupEntry entry, IStartupStore? store = null)
    {
        store ??= new RegistryStartupStore();
        // The reader delegate serializes a missing entry as "null", which matches the desired
        // state once deletion has succeeded.
        string? payload = JsonSerializer.Serialize(entry);
        return new(Prefix + entry.Name, entry.Name, entry.Name,
            "İmzası ve kimliği doğrulanan uygulamanın sonraki oturum açılışında otomatik başlamasını kapatır.",
            "Disables automatic launch at future sign-in for an identity-verified, signed application.",
            false, Kind, payload, payload, "null",
            () => JsonSerializer.Serialize(store.Read(entry.Name)),
            () =>
            {
                PackageSafety.RequireUnpackaged();
                // A non-null Check result means the required desktop session is not present.
                if (CleanupExecutionContext.Check() is not null)
                    throw new PlanPreconditionException("DESKTOP_SESSION_REQUIRED");
                if (!StartupManager.Verified(entry) || store.Read(entry.Name) != entry)
                    throw new PlanPreconditionException("STARTUP_IDENTITY_OR_VALUE_CHANGED");
                store.Delete(entry.Name);
            },
            () => RestoreEntry(entry, store, allowWrite: true),
            null, null, false);
    }

    internal static bool Restore(PlanProof proof, IStartupStore? store = null)
    {
        // A "null" payload deserializes to null and is rejected here.
        var entry = JsonSerializer.Deserialize<StartupEntry>(proof.Payload) ?? throw new InvalidDataException();
        // Key, before-state, name and kind must all agree with the payload, otherwise the journal
        // is refused.
        if (proof.Kind != Kind || proof.Key != Prefix + entry.Name || proof.Before != proof.Payload
            || proof.Desired != "null" || !StartupManager.AllowedName(entry.Name)
            || entry.Kind is not(RegistryValueKind.String or RegistryValueKind.ExpandString))
            throw new InvalidDataException("Startup journal identity mismatch");
        store ??= new RegistryStartupStore();
        return proof.State switch
        {
            "Prepared" => RestoreEntry(entry, store, allowWrite: false),
            "Applying" or "AppliedVerified"
                or "CriticalNeedsReview" or "RollbackFailed" => RestoreEntry(entry, store, allowWrite: true),
            _ => throw new InvalidDataException("Startup journal state unsupported")
        };
    }

    private static bool RestoreEntry(StartupEntry entry, IStartupStore store, bool allowWrite)
    {
        StartupEntry? current = store.Read(entry.Name);
        if (current == entry) return true;
        // Never overwrites a different existing value and never rewrites an entry that fails
        // verification; a write is confirmed by reading it back.
        if (!allowWrite || current is not null || !StartupManager.Verified(entry))
            return false;
        if (CleanupExecutionContext.Check() is not null) return false;
        store.Write(entry);
        return store.Read(entry.Name) == entry;
    }
}
