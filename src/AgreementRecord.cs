/*
 * Records an accepted agreement's contract version, text hash, UTC acceptance time and app
 * version, and defines the agreement-required exception.
 */
using System;

namespace PCOptimizer;

internal sealed record AgreementRecord(
    string ContractVersion,
    string TextSha256,
    string AcceptedUtc,
    string AppVersion);

internal sealed class AgreementRequiredException : InvalidOperationException
{
    public AgreementRequiredException()
        : base("AGREEMENT_REQUIRED: the current user agreement has not been accepted.")
    {
    }
}
