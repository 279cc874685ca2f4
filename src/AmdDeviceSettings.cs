using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace PCOptimizer;

/// <summary>
/// AMD Anti-Lag or Radeon Chill on one GPU, addressed by its exact PNP identity, through ADLX the
/// way AmdAdapter reaches it. Each read records the related states that can conflict with the
/// setting (Chill range, Boost, the Anti-Lag level and the other of the two features) in the
/// Context, so a write can be compared against a complete snapshot first. Writes stay refused
/// unless GPU-wide consent is given and AMD physical validation is available, which it is not in
/// this build.
/// </summary>
internal sealed class AmdDeviceSettings : IGpuSettingBackend
{
    internal sealed record Card(string Pnp, string Name, string Type);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetFlag(IntPtr self, byte value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int QueryInterface(IntPtr self, string interfaceId, out IntPtr value);

    private const string Prefix = "AMD_ADLX_V1";
    private static readonly Regex Snapshot = new(@"^AMD_ADLX_V1\|pnp=[^|]+\|setting=(?:AntiLag|Chill)\|chillRange=(?:\d+:\d+|unsupported)\|boost=(?:0|1|unsupported)\|antiLagLevel=(?:\d+|unsupported)\|other=(?:0|1|unsupported)$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    private readonly string pnp, setting;
    private readonly PhysicalGpuTestConsent? consent;

    internal AmdDeviceSettings(string pnp, string setting, PhysicalGpuTestConsent? consent = null)
    {
        if (setting is not ("AntiLag" or "Chill")) throw new NotSupportedException("AMD setting unsupported: " + setting);
        this.pnp = pnp;
        this.setting = setting;
        this.consent = consent;
    }

    public string Identity => "AMD/" + pnp + "/" + setting;
    public bool WriteAuthorized => PhysicalGpuValidation.AmdPhysicalValidationAvailable && consent is { GpuWideConsent: true };

    /// <summary>
    /// True only when every related state was read (none "unread") and the context has the exact
    /// shape ReadFresh writes.
    /// </summary>
    internal static bool CompleteConflictSnapshot(string context) => Snapshot.IsMatch(context);

    /// <summary>
    /// Opens one ADLX session and calls visit with each GPU's PNP string, name, type and the 3D
    /// settings services; visit returns true to stop.
    /// </summary>
    private static void Session(Func<string, string, string, IntPtr, IntPtr, bool> visit)
    {
        using var lib = new SignedDriverLibrary("amdadlx64.dll", "Advanced Micro Devices");
        AmdAdapter.Check(lib.Export<AmdAdapter.Version>("ADLXQueryFullVersion")(out ulong version));
        AmdAdapter.Check(lib.Export<AmdAdapter.Init>("ADLXInitialize")(version, out IntPtr system));
        IntPtr gpus = IntPtr.Zero, services = IntPtr.Zero;
        try
        {
            AmdAdapter.Check(AmdAdapter.Slot<AmdAdapter.GetObject>(system, 1)(system, out gpus));
            AmdAdapter.Check(AmdAdapter.Slot<AmdAdapter.GetObject>(system, 7)(system, out services));
            uint count = AmdAdapter.Slot<AmdAdapter.Size>(gpus, 3)(gpus);
            if (count > 32) throw new InvalidDataException("ADLX GPU count exceeds bound");
            for (uint index = 0; index < count; index++)
            {
                AmdAdapter.Check(AmdAdapter.Slot<AmdAdapter.At>(gpus, 11)(gpus, index, out IntPtr gpu));
                try
                {
                    // IADLXGPU: Type is entry 5, Name entry 7 and PNPString entry 9; both strings
                    // are owned by ADLX.
                    string Text(int slot) => AmdAdapter.Slot<AmdAdapter.GetObject>(gpu, slot)(gpu, out IntPtr text) == 0 && text != IntPtr.Zero ? Marshal.PtrToStringAnsi(text) ?? "" : "";
                    string type = AmdAdapter.Slot<AmdAdapter.TypeValue>(gpu, 5)(gpu, out int kind) == 0 ? kind switch { 1 => "Integrated", 2 => "Discrete", _ => "Unknown" } : "Unknown";
                    if (visit(Text(9), Text(7), type, gpu, services)) return;
                }
                finally { AmdAdapter.Drop(gpu); }
            }
        }
        finally
        {
            AmdAdapter.Drop(services);
            AmdAdapter.Drop(gpus);
            lib.Export<AmdAdapter.Terminate>("ADLXTerminate")();
        }
    }

    internal static IReadOnlyList<Card> Discover()
    {
        var cards = new List<Card>();
        Session((pnp, name, type, _, _) => { if (pnp.Length > 0) cards.Add(new Card(pnp, name, type)); return false; });
        return cards;
    }

    /// <summary>
    /// One row per AMD GPU and setting: "True" when the related states were read completely and
    /// none of them conflicts (Boost and the other feature off).
    /// </summary>
    internal static IReadOnlyList<GpuFeature> InspectConflictSnapshots()
    {
        var rows = new List<GpuFeature>();
        foreach (var card in Discover())
            foreach (var setting in new[] { "AntiLag", "Chill" })
            {
                var state = new AmdDeviceSettings(card.Pnp, setting).ReadFresh();
                bool clear = CompleteConflictSnapshot(state.Context) && !state.Context.Contains("|boost=1|") && !state.Context.EndsWith("|other=1", StringComparison.Ordinal);
                rows.Add(new GpuFeature("AMD", card.Name + " / " + setting, "—", "ADLX", "Conflict snapshot", GpuStage.Read, clear ? "True" : "False", GpuAdapters.Locked));
            }
        return rows;
    }

    /// <summary>
    /// Value is "1" or "0" for the setting's enabled state; an unsupported or unreadable setting
    /// is Supported = false. The Context lists the related states.
    /// </summary>
    public GpuSettingState ReadFresh()
    {
        GpuSettingState? result = null;
        Session((found, _, _, gpu, services) =>
        {
            if (!string.Equals(found, pnp, StringComparison.OrdinalIgnoreCase)) return false;
            string Flag(IntPtr feature, int slot) => AmdAdapter.Slot<AmdAdapter.Flag>(feature, slot)(feature, out byte value) == 0 ? (value != 0 ? "1" : "0") : "unread";
            string Number(IntPtr feature, int slot) => AmdAdapter.Slot<AmdAdapter.TypeValue>(feature, slot)(feature, out int value) == 0 ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "unread";
            // IADLX3DSettingsServices: Anti-Lag is entry 3, Chill 4, Boost 5. Each feature:
            // IsSupported 3, IsEnabled 4; Chill GetMinFPS 6 and GetMaxFPS 7.
            string Read(int slot, Func<IntPtr, string> supported)
            {
                IntPtr feature = IntPtr.Zero;
                try
                {
                    if (AmdAdapter.Slot<AmdAdapter.Feature>(services, slot)(services, gpu, out feature) != 0 || feature == IntPtr.Zero) return "unread";
                    var support = Flag(feature, 3);
                    return support == "1" ? supported(feature) : support == "0" ? "unsupported" : "unread";
                }
                finally { AmdAdapter.Drop(feature); }
            }
            string antiLag = Read(3, f => Flag(f, 4)), chill = Read(4, f => Flag(f, 4)), boost = Read(5, f => Flag(f, 4));
            string chillRange = Read(4, f => Number(f, 6) + ":" + Number(f, 7));
            // Anti-Lag Next is reported through IADLX3DAntiLag1.GetLevel (entry 6); 0 is
            // classic Anti-Lag.
            string level = Read(3, f =>
            {
                if (AmdAdapter.Slot<QueryInterface>(f, 2)(f, "IADLX3DAntiLag1", out IntPtr next) != 0 || next == IntPtr.Zero) return "unsupported";
                try { return Number(next, 6); }
                finally { AmdAdapter.Drop(next); }
            });
            string own = setting == "AntiLag" ? antiLag : chill, other = setting == "AntiLag" ? chill : antiLag;
            result = new GpuSettingState(own is "0" or "1" ? own : "", own is "0" or "1",
                $"{Prefix}|pnp={pnp}|setting={setting}|chillRange={chillRange}|boost={boost}|antiLagLevel={level}|other={other}",
                own is "0" or "1");
            return true;
        });
        return result ?? throw new NotSupportedException("AMD GPU not found: " + DataPaths.Mask(pnp));
    }

    public void ValidateDesired(GpuSettingState current, GpuSettingState desired)
    {
        if (!current.Supported || !desired.Supported || !desired.Defined || desired.Value is not ("0" or "1")
            || desired.Context != current.Context || !CompleteConflictSnapshot(current.Context))
            throw new NotSupportedException("AMD change outside a complete, unchanged conflict snapshot");
    }

    /// <summary>
    /// Writes only when the fresh state still equals expected, context included.
    /// </summary>
    public void CompareWrite(GpuSettingState expected, GpuSettingState desired)
    {
        if (consent is null) throw new UnauthorizedAccessException("Explicit physical GPU consent required");
        consent.Demand();
        if (!WriteAuthorized) throw new UnauthorizedAccessException("AMD writes locked");
        ValidateDesired(expected, desired);
        if (ReadFresh() != expected) throw new GpuConflictException("AMD setting changed before write");
        Session((found, _, _, gpu, services) =>
        {
            if (!string.Equals(found, pnp, StringComparison.OrdinalIgnoreCase)) return false;
            AmdAdapter.Check(AmdAdapter.Slot<AmdAdapter.Feature>(services, setting == "AntiLag" ? 3 : 4)(services, gpu, out IntPtr feature));
            // Anti-Lag SetEnabled is entry 5, Chill SetEnabled entry 8.
            try { AmdAdapter.Check(AmdAdapter.Slot<SetFlag>(feature, setting == "AntiLag" ? 5 : 8)(feature, desired.Value == "1" ? (byte)1 : (byte)0)); }
            finally { AmdAdapter.Drop(feature); }
            return true;
        });
    }
}
