/*
 * Builds the owner dashboard snapshot and exports a grand audit report as a printed document,
 * optionally to a chosen file path.
 */
namespace TorreNex.Application.Analytics;

using TorreNex.Application.Printing;

public enum AnalyticsPeriod
{
    Daily,
    Weekly,
    Monthly,
}

public interface IAnalyticsService
{
    Task<OwnerDashboardSnapshot> BuildOwnerDashboardAsync(CancellationToken cancellationToken = default);
    Task<PrintedDocumentResult> ExportGrandAuditReportAsync(string? targetFilePath = null, CancellationToken cancellationToken = default);
}
