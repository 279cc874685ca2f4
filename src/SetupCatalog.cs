using System;
using System.Collections.Generic;
using System.Linq;

namespace PCOptimizer;

/// <summary>
/// Bir ön yükleme paketi.
/// </summary>
/// <param name="WingetId">
/// <c>null</c> ise paketin sessiz bir kurucusu yoktur; <paramref name="OfficialUrl"/> verilir.
/// </param>
/// <param name="GpuPci">GPU paketlerinde üreticinin PCI kimliği (ör. AMD için <c>VEN_1002</c>); diğerleri için <c>null</c>.</param>
/// <param name="Detectable">
/// <c>false</c> ise paket kurulu programlarda aranamaz ve kaldırılabilir sayılmaz. DirectX için <c>false</c>.
/// </param>
/// <param name="Recommended">Paket paketleri bunu seçer.</param>
internal sealed record SetupPackage(
    string Key,
    string? WingetId,
    SetupCategory Category,
    string NameTr,
    string NameEn,
    string NoteTr,
    string NoteEn,
    string? GpuPci = null,
    string? OfficialUrl = null,
    bool Detectable = true,
    bool Recommended = true)
{
    /// <summary>
    /// A package without a winget id has no silent install and is offered through OfficialUrl
    /// instead.
    /// </summary>
    public bool SilentInstall => WingetId is not null;
}

/// <summary>
/// Kurulum ekranının paket kataloğu: çalışma zamanları, GPU araçları, başlatıcılar ve araçlar,
/// winget kimlikleri ve hazır paket grupları.
/// </summary>
internal static class SetupCatalog
{
    // PCI satıcı kimliği — donanım kimliğindeki VEN_ öneki.
    internal const string NvidiaPci = "VEN_10DE";
    /// <summary>
    /// These values are compared against the VEN_ part of a device's hardware id, and are stored in
    /// GpuPci on GPU packages.
    /// </summary>
    internal const string AmdPci = "VEN_1002";
    internal const string IntelPci = "VEN_8086";

    /// <summary>
    /// O paket zaten Ekle/Kaldır Programları'nda var mı? Görünen adın başı ya da winget
    /// kimliğinin parçaları ad içinde, kimliğin ilk anlamlı parçası yayıncı içinde aranır.
    /// </summary>
    internal static bool SeenInArp(
        SetupPackage p,
        System.Collections.Generic.IReadOnlyList<(string Name, string Publisher)> arp)
    {
        // The first lead is the English name cut before " (" and then before " + ". For example,
        // "Riot Client + VALORANT (Europe)" gives "Riot Client", and "NVIDIA App (includes
        // driver)" gives "NVIDIA App".
        var nameLeads = new System.Collections.Generic.List<string>
        {
            p.NameEn.Split(" (", System.StringSplitOptions.None)[0].Split(" + ", System.StringSplitOptions.None)[0].Trim(),
        };
        // Winget id pieces of at least 3 characters, except "Microsoft" and pieces with a digit
        // (years and architectures, which many programs share), are also searched in names.
        // "Microsoft.VCRedist.2015+.x64" gives VCRedist, and "Valve.Steam" gives Valve and Steam.
        // A null id gives no words.
        var idWords = (p.WingetId ?? "")
            .Split('.', System.StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.Length >= 3 && !x.Equals("Microsoft", System.StringComparison.OrdinalIgnoreCase) && !x.Any(char.IsDigit))
            .ToList();
        // The first piece names the vendor. It counts only where the id names nothing else, as in
        // "Zoom.Zoom"; otherwise every program of that vendor would match, so "Valve.Steam" adds
        // only Steam.
        bool separateVendor = idWords.Skip(1).Any(x => !x.Equals(idWords[0], System.StringComparison.OrdinalIgnoreCase));
        nameLeads.AddRange(separateVendor ? idWords.Skip(1) : idWords);

        // For Microsoft ids this is the piece after "Microsoft", because that word was dropped
        // above. With no id words, or a vendor that names no product, it is empty, and the length
        // check below then skips the publisher test.
        var publisherLead = separateVendor ? "" : idWords.FirstOrDefault() ?? "";
        // Matching is case-insensitive substring search, and leads shorter than 3 characters are
        // ignored. An empty list always gives false.
        return arp.Any(a =>
                nameLeads.Any(n => n.Length >= 3 && a.Name.Contains(n, System.StringComparison.OrdinalIgnoreCase))
               || (publisherLead.Length >= 3
                   && a.Publisher.Contains(publisherLead, System.StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Kaldırılabilir satırlar: sessiz kurulan, algılanabilen, GPU dışı başlatıcı ve araçlardan
    /// tüm winget kimlikleri defterde bulunanlar.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<SetupPackage> Removable(
        System.Collections.Generic.IEnumerable<SetupPackage> catalog,
        System.Collections.Generic.IReadOnlySet<string> ledgerIds)
    {
        // SilentInstall must stay in this filter. Without it, a package with no winget id has an
        // empty id list, and All() on an empty list is true, so it would count as removable. The
        // "or" binds inside the pattern, so the category must be Launcher or Tool.
        return catalog
            .Where(p => p.SilentInstall && p.Detectable && p.GpuPci is null
                        && p.Category is SetupCategory.Launcher or SetupCategory.Tool
                        && WingetIds(p).All(ledgerIds.Contains))
            .ToList();
    }

    /// <summary>
    /// The key swaps "+" for "Plus", so "2015+" gives the key "VC2015Plus", which the Gamer pack
    /// refers to. The winget id keeps the "+", as in "Microsoft.VCRedist.2015+.x64".
    /// </summary>
    private static SetupPackage Vc(string version, string label) => new(
        "VC" + version.Replace("+", "Plus", System.StringComparison.Ordinal),
        $"Microsoft.VCRedist.{version}.x64",
        SetupCategory.Runtime,
        $"Visual C++ {label} (x64 + x86)", $"Visual C++ {label} (x64 + x86)",
        "Oyunların çoğunun istediği Microsoft C++ kitaplıkları. 64 ve 32 bit sürümleri birlikte kurulur.",
        "Microsoft C++ libraries most games need. 64- and 32-bit versions are installed together.");

    /// <summary>
    /// Launchers use the same name in both languages and keep the default Recommended = true.
    /// </summary>
    private static SetupPackage Launcher(string key, string winget, string name) => new(
        key, winget, SetupCategory.Launcher,
        name, name,
        "Resmi başlatıcı, üreticinin kendi kurulum dosyasıyla.",
        "Official launcher, using the publisher's own installer.");

    /// <summary>
    /// Paketin winget kimlikleri. VC++ x64 paketi 32 bit sürümü de kurduğu için
    /// x86 kimliği de eklenir.
    /// </summary>
    internal static IReadOnlyList<string> WingetIds(SetupPackage p)
    {
        // A package with no winget id has no ids at all, and the caller gets an empty list.
        if (p.WingetId is null) return Array.Empty<string>();

        // Only the x64 VC++ redistributable ids get a second id. Cutting the 4 characters ".x64"
        // and adding ".x86" turns "Microsoft.VCRedist.2015+.x64" into
        // "Microsoft.VCRedist.2015+.x86". The x64 id always comes first.
        if (p.WingetId.StartsWith("Microsoft.VCRedist.", System.StringComparison.Ordinal) &&
            p.WingetId.EndsWith(".x64", System.StringComparison.Ordinal))
            return new[] { p.WingetId, p.WingetId[..^4] + ".x86" };
        return new[] { p.WingetId };
    }

    /// <summary>
    /// Every Key here must be unique, because SetupPack.PackageKeys refers to packages only by Key.
    /// </summary>
    internal static readonly IReadOnlyList<SetupPackage> All = new[]
    {
        Vc("2015+", "2015–2022"),
        Vc("2013", "2013"),
        Vc("2012", "2012"),
        Vc("2010", "2010"),
        Vc("2008", "2008"),
        Vc("2005", "2005"),

        new SetupPackage(
            "DirectX", "Microsoft.DirectX", SetupCategory.Runtime,
            "DirectX End-User Runtime", "DirectX End-User Runtime",
            "Eski oyunların istediği DirectX 9–11 dosyaları. Windows bunu yüklü programlarda göstermez; tekrar kurmak zararsızdır.",
            "Legacy DirectX 9–11 files older games need. Windows does not list it as installed; reinstalling is harmless.",
            Detectable: false),
        new SetupPackage(
            "DotNet8", "Microsoft.DotNet.DesktopRuntime.8", SetupCategory.Runtime,
            ".NET Desktop Runtime 8", ".NET Desktop Runtime 8",
            "Birçok oyun aracı ve başlatıcının istediği Microsoft çalışma zamanı.",
            "Microsoft runtime many game tools and launchers need."),
        new SetupPackage(
            "DotNet10", "Microsoft.DotNet.DesktopRuntime.10", SetupCategory.Runtime,
            ".NET Desktop Runtime 10", ".NET Desktop Runtime 10",
            "Yeni .NET uygulamaları için Microsoft çalışma zamanı.",
            "Microsoft runtime for newer .NET apps."),
        new SetupPackage(
            "Xna", "Microsoft.XNARedist", SetupCategory.Runtime,
            "XNA Framework 4.0", "XNA Framework 4.0",
            "Terraria, Stardew Valley gibi bazı eski oyunlar için.",
            "Needed by some older games such as Terraria and Stardew Valley."),
        new SetupPackage(
            "Java8", "EclipseAdoptium.Temurin.8.JRE", SetupCategory.Runtime,
            "Java 8 (Eclipse Temurin JRE)", "Java 8 (Eclipse Temurin JRE)",
            "Ücretsiz ve açık kaynak Java 8. Oracle Java yerine bu kullanılır; ticari lisans gerektirmez.",
            "Free, open-source Java 8 used instead of Oracle Java; no commercial licence needed."),

        new SetupPackage(
            "NvidiaApp", null, SetupCategory.Gpu,
            "NVIDIA App (sürücü dahil)", "NVIDIA App (includes driver)",
            "NVIDIA sessiz kurulum sunmuyor; NVIDIA'nın resmi indirme sayfası açılır.",
            "NVIDIA offers no silent installer; opens NVIDIA's official download page.",
            GpuPci: NvidiaPci, OfficialUrl: "https://www.nvidia.com/en-us/software/nvidia-app/"),
        new SetupPackage(
            "AmdAdrenalin", null, SetupCategory.Gpu,
            "AMD Software: Adrenalin Edition", "AMD Software: Adrenalin Edition",
            "AMD sessiz kurulum sunmuyor; AMD'nin resmi sürücü sayfası açılır.",
            "AMD offers no silent installer; opens AMD's official driver page.",
            GpuPci: AmdPci, OfficialUrl: "https://www.amd.com/en/support/download/drivers.html"),
        new SetupPackage(
            "IntelDsa", "Intel.IntelDriverAndSupportAssistant", SetupCategory.Gpu,
            "Intel Driver & Support Assistant", "Intel Driver & Support Assistant",
            "Intel ekran kartı ve diğer Intel sürücülerini güncel tutan resmi Intel aracı.",
            "Intel's official tool that keeps Intel graphics and other drivers current.",
            GpuPci: IntelPci, Recommended: false),

        Launcher("Steam", "Valve.Steam", "Steam"),
        Launcher("Discord", "Discord.Discord", "Discord"),
        Launcher("Epic", "EpicGames.EpicGamesLauncher", "Epic Games Launcher"),
        Launcher("EaApp", "ElectronicArts.EADesktop", "EA App"),
        Launcher("Ubisoft", "Ubisoft.Connect", "Ubisoft Connect"),
        Launcher("BattleNet", "Blizzard.BattleNet", "Battle.net"),
        new SetupPackage(
            "Riot", "RiotGames.Valorant.EU", SetupCategory.Launcher,
            "Riot Client + VALORANT (Avrupa)", "Riot Client + VALORANT (Europe)",
            "Riot Vanguard anti-cheat ile gelir ve kurulumdan sonra yeniden başlatma ister. Türkiye hesapları Avrupa sunucusundadır.",
            "Ships with Riot Vanguard anti-cheat and needs a restart afterwards. Turkish accounts use the Europe server.",
            Recommended: false),

        // Araçlar: arşiv, ofis, PDF, medya ve görüşme programları.
        new SetupPackage(
            "SevenZip", "7zip.7zip", SetupCategory.Tool,
            "7-Zip", "7-Zip",
            "RAR, ZIP ve 7z açan ücretsiz arşiv programı (WinRAR'ın ücretsiz alternatifi).",
            "Free archiver that opens RAR, ZIP and 7z (free alternative to WinRAR)."),
        new SetupPackage(
            "LibreOffice", "TheDocumentFoundation.LibreOffice", SetupCategory.Tool,
            "LibreOffice", "LibreOffice",
            "Word, Excel ve PowerPoint dosyalarını açan ücretsiz ofis paketi.",
            "Free office suite that opens Word, Excel and PowerPoint files."),
        new SetupPackage(
            "Sumatra", "SumatraPDF.SumatraPDF", SetupCategory.Tool,
            "SumatraPDF", "SumatraPDF",
            "Hafif ve hızlı PDF okuyucu.",
            "Light and fast PDF reader."),
        new SetupPackage(
            "AcrobatReader", "Adobe.Acrobat.Reader.64-bit", SetupCategory.Tool,
            "Adobe Acrobat Reader", "Adobe Acrobat Reader",
            "PDF formlarını doldurmak ve imzalamak için Adobe'nin ücretsiz okuyucusu.",
            "Adobe's free reader for filling in and signing PDF forms.",
            Recommended: false),
        new SetupPackage(
            "Vlc", "VideoLAN.VLC", SetupCategory.Tool,
            "VLC media player", "VLC media player",
            "Hemen her video ve ses biçimini oynatan ücretsiz oynatıcı.",
            "Free player for nearly every video and audio format."),
        new SetupPackage(
            "Zoom", "Zoom.Zoom", SetupCategory.Tool,
            "Zoom Workplace", "Zoom Workplace",
            "Online ders ve toplantılar için Zoom istemcisi.",
            "Zoom client for online classes and meetings."),
        new SetupPackage(
            "NotepadPp", "Notepad++.Notepad++", SetupCategory.Tool,
            "Notepad++", "Notepad++",
            "Not ve kod düzenlemek için hafif metin düzenleyici.",
            "Light text editor for notes and code.",
            Recommended: false),
    };

    /// <summary>
    /// Hazır paket grupları: ad, açıklama ve içerdiği paket <c>Key</c> listesi.
    /// </summary>
    internal static readonly IReadOnlyList<SetupPack> Packs = new[]
    {
        new SetupPack("Gamer", "Oyuncu", "Gamer",
            "Oyunların çoğunun istediği çalışma zamanları, Steam, Discord ve 7-Zip.",
            "Runtimes most games need, Steam, Discord and 7-Zip.",
            new[] { "VC2015Plus", "DirectX", "DotNet8", "Steam", "Discord", "SevenZip" }),
        new SetupPack("Student", "Öğrenci", "Student",
            "LibreOffice, PDF okuyucu, 7-Zip, Zoom ve Notepad++.",
            "LibreOffice, a PDF reader, 7-Zip, Zoom and Notepad++.",
            new[] { "LibreOffice", "Sumatra", "SevenZip", "Zoom", "NotepadPp" }),
        new SetupPack("Office", "Ofis", "Office",
            "LibreOffice, Adobe Acrobat Reader, 7-Zip, Zoom ve VLC.",
            "LibreOffice, Adobe Acrobat Reader, 7-Zip, Zoom and VLC.",
            new[] { "LibreOffice", "AcrobatReader", "SevenZip", "Zoom", "Vlc" }),
    };

    /// <summary>
    /// PackageKeys holds SetupPackage.Key values from All, such as "VC2015Plus" or "SevenZip".
    /// Renaming a package key means updating these lists too.
    /// </summary>
    internal sealed record SetupPack(
        string Key,
        string NameTr,
        string NameEn,
        string NoteTr,
        string NoteEn,
        IReadOnlyList<string> PackageKeys);
}

/// <summary>Ekle/Kaldır Programları'ndaki bir kayıt: alt anahtar ve görünen ad.</summary>
internal sealed record ArpRecord(string SubKey, string Name);
