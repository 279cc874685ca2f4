/*
 * Turns raw test events, storage categories, game entries, GPU plans, byte counts, state codes and
 * startup entry names into display text, mostly through keys looked up in the UiCatalog indexer.
 * The row classes compute each property when it is read from their constructor values, so they
 * hold no formatted text.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace PCOptimizer.Presentation;

internal sealed class TestRow : Notify
{
    readonly UiCatalog t; readonly TestEvent raw; readonly string? session;
    public TestRow(UiCatalog t,TestEvent raw,string? session=null){this.t=t;this.raw=raw;this.session=session;}
    /// <summary>
    /// Times that fail to parse show a dash. Parsed times are shown as local short date and time
    /// ("g").
    /// </summary>
    public string Date=>DateTimeOffset.TryParse(raw.Time,out var d)?d.LocalDateTime.ToString("g"):"—";
    public string Name=>t[raw.Code=="PhysicalGpuValidation"?"PhysicalValidation":"SafeTests"];
    /// <summary>
    /// Any result other than PASS, FAIL or SKIP falls back to the TestUnverified key.
    /// </summary>
    public string Status=>t[raw.Result switch{"PASS"=>"Pass","FAIL"=>"Fail","SKIP"=>"TestSkipped",_=>"TestUnverified"}];
    /// <summary>
    /// A test counts as current-session only when its SessionId is non-null and equals the given
    /// session. The SHA256 part is added only when a hash exists.
    /// </summary>
    public string Scope=>t[raw.SessionId is not null&&raw.SessionId==session?"CurrentSessionTest":"HistoricalTest"]+" · "+t[raw.Code=="PhysicalGpuValidation"?"PhysicalHistoryNote":"SafeTestsNote"]+(raw.ExecutableSha256==null?"":" · SHA256 "+raw.ExecutableSha256);
}

internal sealed class CategoryRow(UiCatalog t,string key,long bytes,int count,string path):Notify
{
    public string Key=>key; public string Name=>t[key];public string Size=>Format.Bytes(bytes);public int Count=>count;
    public string Path=>DataPaths.Friendly(path);internal string FullPath=>path;public string Retention=>t[key=="Backups"?"NeverAutoPurge":"UntilDeleted"];
    public bool CanDelete=>key!="Backups";
}
internal sealed record GameChoice(int Id,string Name,string Path){public override string ToString()=>Name;}

internal sealed class PhysicalChoice(UiCatalog t,PhysicalGpuPlan plan):Notify
{
    internal PhysicalGpuPlan Plan=>plan;public string Device=>plan.Device;
    public string Feature=>plan.Setting=="Chill"?"Radeon Chill":plan.Setting=="AntiLag"?"AMD Anti-Lag":"NVIDIA frame cap";
    public string Values=>plan.Before.Value+" → "+plan.Desired.Value;
    public string Scope=>t[plan.Vendor=="AMD"?"GpuWideConsent":"ReadOnly"];public override string ToString()=>$"{Device} · {Feature} · {Values}";
}

internal static class Format
{
    /// <summary>
    /// Each unit starts at a power of 1024. For example, 1536 gives "1.5 KB". Gigabytes use two
    /// decimals.
    /// </summary>
    internal static string Bytes(long n)=>n<1024?$"{n:N0} B":n<1048576?$"{n/1024d:N1} KB":n<1073741824?$"{n/1048576d:N1} MB":$"{n/1073741824d:N2} GB";
    /// <summary>
    /// Any state not listed maps to Skipped.
    /// </summary>
    internal static string StateKey(string state)=>state switch{"AppliedVerified"=>"Changed","RestoredVerified"or"Restored"=>"Restored","RestoreConflict"or"Applying"or"CriticalNeedsReview"or"NeedsRecovery"or"Restoring"=>"OutcomeCritical","Quarantined"=>"Backup","FailedOriginalConfirmed"=>"Errors","RollbackFailed"=>"OutcomeRollbackFailed",_=>"Skipped"};
}

internal static class DisplayNames
{
    static readonly (string Code,string Tr,string En)[] Known={("MicrosoftEdgeAutoLaunch","Microsoft Edge — oturum açılışında başlatma","Microsoft Edge — launch at sign-in")};
    static readonly Regex Suffixed=new(@"\A(?<n>[A-Za-z][A-Za-z0-9]*?)(?:AutoLaunch)_[0-9A-Fa-f]{16,}\z",RegexOptions.CultureInvariant);
    /// <summary>
    /// Known codes are checked first, and everything after the underscore must be hex; an empty
    /// suffix also passes. Otherwise the regex needs 16 or more hex digits. For example,
    /// "FooBarAutoLaunch_0123456789abcdef" becomes "Foo Bar — launch at sign-in". Names that do not
    /// match are returned unchanged.
    /// </summary>
    internal static string Startup(string name,bool tr){foreach(var d in Known)if(name.StartsWith(d.Code+"_",StringComparison.OrdinalIgnoreCase)&&name[(d.Code.Length+1)..].All(Uri.IsHexDigit))return tr?d.Tr:d.En;var m=Suffixed.Match(name);if(!m.Success)return name;return Regex.Replace(m.Groups["n"].Value,"(?<=[a-z])(?=[A-Z])"," ")+(tr?" — oturum açılışında başlatma":" — launch at sign-in");}
}
