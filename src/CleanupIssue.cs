/*
 * Describes why a cleanup step was skipped or blocked and renders that reason as Turkish or
 * English text. The positional code, stage and native error, together with the init-only Detail,
 * are what records compare by value. Rules maps known codes to a bilingual rule sentence. Rule
 * picks one language and falls back to a generic sentence for any code the table lacks.
 * DescribeUser shows the rule alone, CodeLine builds the technical line from code, stage, error
 * and detail, and Describe joins the two.
 */
namespace PCOptimizer;

/// <summary>
/// Why a cleanup step was skipped or blocked: a stable code, the stage that found it and, where
/// Windows gave one, the native error. A record, so proofs that carry an issue compare by value.
/// The readable reason names only the rule; the code and stage go to the technical line.
/// </summary>
internal sealed record CleanupIssue(string Code, string Stage, int? NativeError = null)
{
    /// <summary>
    /// Detail takes part in record equality too, because records compare every instance field;
    /// CleanupDiagnostics.FromException fills it with the exception's type name, and only CodeLine
    /// prints it.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Keys are codes exactly as the issue carries them, matched case-sensitively by the default
    /// comparer; a code missing here still works and gets the generic sentence. Each entry holds
    /// the Turkish text first and the English second, and both end with a full stop because
    /// DescribeUser appends them whole.
    /// </summary>
    private static readonly Dictionary<string, (string Tr, string En)> Rules = new()
    {
        ["OUTSIDE_ROOT"] = ("dosya seçilen klasörün doğrudan içinde değil.", "the file is not directly inside the chosen folder."),
        ["PROTECTED_TYPE"] = ("yalnız .tmp/.temp dosyaları; gizli, sistem ve salt okunur dosyalar korunur.", "only .tmp/.temp files; hidden, system and read-only files are protected."),
        ["UNSAFE_LINK"] = ("bağlantı, junction veya birden çok adı olan dosyaya dokunulmaz.", "links, junctions and files with more than one name are not touched."),
        ["FILE_TOO_LARGE"] = ("dosya boyut sınırını aşıyor.", "the file is over the size limit."),
        ["FILE_CHANGED"] = ("dosya önizlemeden sonra değişti.", "the file changed after the preview."),
        ["FILE_LOCKED"] = ("dosya başka bir program tarafından kullanılıyor.", "the file is in use by another program."),
        ["TOO_RECENT"] = ("dosya yaş sınırından daha yeni.", "the file is newer than the age limit."),
        ["PATH_CHANGED"] = ("dosyanın gerçek yolu beklenen yol değil.", "the file's real path is not the expected one."),
        ["SECURITY_UNREADABLE"] = ("dosyanın izinleri okunamadı.", "the file's permissions could not be read."),
        ["OWNER_MISMATCH"] = ("dosyanın sahibi bu kullanıcı değil.", "the file is not owned by this user."),
        ["ACL_DENY"] = ("dosyanın izinleri bir erişimi açıkça reddediyor.", "the file's permissions explicitly deny an access."),
        ["PERMANENT_DELETE_DISABLED"] = ("kalıcı silme kapalı; temizlik yalnız şifreli yedekle yapılır.", "permanent deletion is off; cleanup is done only with an encrypted backup."),
        ["BATCH_LIMIT"] = ("tek seferde en fazla 128 dosya ve 64 MB işlenir.", "at most 128 files and 64 MB are handled at once."),
        ["STORAGE_UNSAFE"] = ("yedek klasörü güvenli değil.", "the backup folder is not safe."),
        ["STORAGE_QUOTA"] = ("yedek kotası dolu.", "the backup quota is full."),
        ["INSUFFICIENT_SPACE"] = ("diskte yeterli boş alan yok.", "there is not enough free disk space."),
        ["BACKUP_SECURITY"] = ("yedek dosyası özel değil.", "the backup file is not private."),
        ["DPAPI_PROTECT"] = ("yedek şifrelenemedi.", "the backup could not be encrypted."),
        ["DPAPI_VERIFY"] = ("şifreli yedek geri okunup doğrulanamadı.", "the encrypted backup could not be read back and verified."),
        ["DELETE_REJECTED"] = ("Windows silmeyi reddetti.", "Windows refused the deletion."),
        ["ROOT_UNSAFE"] = ("klasör yerel sabit diskte, bağlantısız bir yol değil.", "the folder is not a link-free path on a fixed local drive."),
        ["IO_FAILURE"] = ("dosya işlemi tamamlanamadı.", "the file operation could not be completed."),
        ["RECOVERY_REQUIRED"] = ("dosya silindi ama işlem bitmedi; Geçmiş'ten geri alın.", "the file was deleted but the operation did not finish; restore it from History."),
        ["RESTORE_CONFLICT"] = ("aynı yerde başka bir dosya var; üzerine yazılmaz.", "another file is in the same place; it is not overwritten."),
        ["RESTORE_ACL_MISMATCH"] = ("geri yüklenen dosyanın izinleri kayıttakiyle eşleşmiyor.", "the restored file's permissions do not match the record."),
        ["WORKLOAD_ACTIVE"] = ("bir oyun veya kurulum çalışıyor.", "a game or installation is running."),
        ["SHADER_USER_RUNNING"] = ("oyun, Steam veya başlatıcı açıkken önbellek silinmez.", "the cache is not deleted while a game, Steam or a launcher is open."),
        ["SHADER_CACHE_IN_USE"] = ("önbellek dosyası kullanımda.", "a cache file is in use."),
        ["DESKTOP_SESSION_REQUIRED"] = ("yalnız gerçek kullanıcının Windows masaüstü oturumunda çalışır.", "runs only in the real user's Windows desktop session."),
        ["LEGACY_REASON_UNKNOWN"] = ("eski kayıt nedeni saklamıyor.", "the older record does not keep its reason."),
    };

    /// <summary>
    /// For example, code FILE_LOCKED with tr false gives "the file is in use by another program.",
    /// so Describe yields "Rule: the file is in use by another program. (Code: FILE_LOCKED · Stage:
    /// Open · Win32 32)" for stage Open, NativeError 32 and no Detail. An unknown code gives the
    /// safety-rule sentence instead.
    /// </summary>
    private string Rule(bool tr) => Rules.TryGetValue(Code, out var rule) ? tr ? rule.Tr : rule.En
        : tr ? "bir güvenlik kuralı işlemi durdurdu." : "a safety rule stopped the operation.";

    /// <summary>The readable reason: the rule only, never the code.</summary>
    internal string DescribeUser(bool tr) => (tr ? "Kural: " : "Rule: ") + Rule(tr);

    /// <summary>The technical line: code, stage, native error and detail.</summary>
    internal string CodeLine(bool tr) => (tr ? "Kod: " : "Code: ") + Code + " · " + (tr ? "Aşama: " : "Stage: ") + Stage
        + (NativeError is { } error ? " · Win32 " + error : "") + (Detail is null ? "" : " · " + Detail);

    /// <summary>Both, for reports and logs.</summary>
    internal string Describe(bool tr) => DescribeUser(tr) + " (" + CodeLine(tr) + ")";
}
