/*
 * Immutable value pairing an AgreementCardAction with an optional ChargeGuid, null when omitted.
 */
#nullable disable

using System;

namespace EvvaTro.App.Pages
{
    internal readonly record struct AgreementCardResult(AgreementCardAction Action, string ChargeGuid = null)
    {
    }
}
