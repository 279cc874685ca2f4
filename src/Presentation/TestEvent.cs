/*
 * Immutable record of one test event; hash and session are optional.
 */
namespace PCOptimizer.Presentation;

internal record TestEvent(string Id, string Code, string Result, string Time, string Scope,
    string? ExecutableSha256 = null, string? SessionId = null);
