/*
 * Carries a case form's outcome: the case, plus an optional client person identifier and progress
 * draft.
 */
using Kalends;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Identity;
using EvvaTro.Core.Permissions;
using EvvaTro.Soltedex;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;

namespace EvvaTro.App.Pages;

internal sealed class CaseFormResult
{
    /// <summary>
    /// Callers must set Case when constructing; the other two stay null unless given, and none can
    /// change afterwards.
    /// </summary>
    public required CaseItem Case { get; init; }
    public string? ClientPersonGuid { get; init; }
    public CaseProgressDraft? Progress { get; init; }
}
