/*
 * Declares a plan step that pairs two-language title and reason text with delegates that read,
 * apply and undo a setting, plus a flat record of one step's outcome across its before, desired,
 * after and restored values.
 */
using System.Windows.Threading;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.Win32;
using System.Management;

namespace PCOptimizer;

/// <summary>
/// Apply and Undo are delegates given by the creator, and Undo reports success as a bool;
/// RecoveryReference and RunNote default to null, so callers must check them before invoking.
/// </summary>
sealed record PlanAction(string Key, string TitleTr, string TitleEn, string WhyTr, string WhyEn,
    bool Recommended, string Kind, string Payload, string Before, string Desired,
    Func<string> Read, Action Apply, Func<bool> Undo, Func<string>? RecoveryReference = null, Func<string>? RunNote = null,
    bool Irreversible = false)
{
    /// <summary>
    /// Words.T picks one text from each pair, and the two picks are joined with a dash.
    /// </summary>
    public override string ToString() => Words.T(TitleTr, TitleEn) + " — " + Words.T(WhyTr, WhyEn);
}

/// <summary>
/// PlanId, Issue and RecoveryId default to null.
/// </summary>
record PlanProof(string Id, string Machine, string Sid, string Mode, string Key, string Kind, string Payload,
    string TitleTr, string TitleEn, string State, string Before, string Desired, string After,
    string Restored, string Error, string Created, string? PlanId = null, CleanupIssue? Issue = null, string? RecoveryId = null);
