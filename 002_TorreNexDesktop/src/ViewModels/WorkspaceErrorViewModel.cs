/*
 * Holds the fixed details of a workspace error for display, along with a formatted local timestamp
 * and label texts that are read through Tr.Get each time they are accessed.
 */
namespace TorreNex.Desktop.ViewModels;

using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TorreNex.Desktop.Localization;

public record LocalizedOption(string Key, string Display);

public sealed class WorkspaceErrorViewModel(
    string pageTitle,
    string message,
    string technicalDetails,
    DateTime occurredAtUtc) : ObservableObject
{
    public string PageTitle { get; } = pageTitle;
    public string Message { get; } = message;
    public string TechnicalDetails { get; } = technicalDetails;
    public DateTime OccurredAtUtc { get; } = occurredAtUtc;
    /// <summary>
    /// Converts to local time on each read, using "hh" (a 12-hour clock) with the current culture's
    /// AM/PM designator, so 13:05 local shows as 01:05 PM.
    /// </summary>
    public string OccurredAtLocal => OccurredAtUtc.ToLocalTime().ToString("yyyy-MM-dd hh:mm tt");
    /// <summary>
    /// These expression-bodied labels are never cached, so each read calls Tr.Get again.
    /// </summary>
    public string ExpanderHeader => Tr.Get("Technical details");
    public string WorkspaceErrorSubtitle => Tr.Get("Workspace error subtitle");
    public string WorkspaceErrorActionHint => Tr.Get("Workspace error action hint");
    public string LoggedAtLabel => Tr.Get("Logged at");
}
