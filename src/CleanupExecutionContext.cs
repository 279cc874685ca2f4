using System.Diagnostics;
using System.Security.Principal;

namespace PCOptimizer;

/// <summary>
/// Cleanup and the other file and setting writes run only in the real user's Windows session: on
/// Windows, outside session 0 (services), and not as SYSTEM, LocalService or NetworkService. A
/// console child such as the self-test runs in the user's session and counts as supported.
/// </summary>
internal static class CleanupExecutionContext
{
    internal static CleanupIssue? Check()
    {
        try
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return new("DESKTOP_SESSION_REQUIRED", "ExecutionPlatform");
            using (var process = Process.GetCurrentProcess())
                if (process.SessionId == 0) return new("DESKTOP_SESSION_REQUIRED", "ExecutionSession");
            using var identity = WindowsIdentity.GetCurrent();
            if (identity.User is not { } user || identity.IsSystem || identity.IsAnonymous
                || user.IsWellKnown(WellKnownSidType.LocalServiceSid) || user.IsWellKnown(WellKnownSidType.NetworkServiceSid))
                return new("DESKTOP_SESSION_REQUIRED", "ExecutionIdentity");
            return null;
        }
        catch (Exception error) { return CleanupDiagnostics.FromException("ExecutionContext", error, "DESKTOP_SESSION_REQUIRED"); }
    }

    internal static void RequireSupported()
    {
        if (Check() is { } issue) throw new CleanupBlockedException(issue);
    }
}
