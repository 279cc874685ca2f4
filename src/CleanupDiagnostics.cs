using System.ComponentModel;

namespace PCOptimizer;

/// <summary>
/// Turns Windows errors and exceptions met during cleanup into a CleanupIssue. A sharing or lock
/// violation is the locked-file case; any other native error keeps the caller's code.
/// </summary>
internal static class CleanupDiagnostics
{
    private static string CodeFor(int? error, string code) => error is 32 or 33 ? "FILE_LOCKED" : code;

    internal static CleanupIssue Native(string stage, int error) => new(CodeFor(error, "IO_FAILURE"), stage, error);

    /// <summary>
    /// An issue an exception already carries is kept as it is. Otherwise the Win32 error of a
    /// Win32Exception, or of an IOException from a Win32 call, is kept with the fallback code.
    /// </summary>
    internal static CleanupIssue FromException(string stage, Exception exception, string fallbackCode = "IO_FAILURE")
    {
        if (exception is CleanupBlockedException blocked) return blocked.Issue;
        if (exception is PlanSkippedException { Issue: { } skipped }) return skipped;
        int? error = exception is Win32Exception win32 ? win32.NativeErrorCode
            : exception is IOException && (exception.HResult & 0xFFFF0000) == 0x80070000 ? exception.HResult & 0xFFFF : null;
        return new CleanupIssue(CodeFor(error, fallbackCode), stage, error) { Detail = exception.GetType().Name };
    }
}
