using System.Net.Http.Json;
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User;
using MelviLin.Models.User;
using System.Threading;
using System.Threading.Tasks;

namespace MiriMex.Authenticator.Client;

/// <summary>
/// Report definitions; results are filtered by what the given user may access.
/// </summary>
public interface IReportService
{
    /// <summary>
    /// Retrieves reports based on the current user's permissions.
    /// </summary>
    /// <param name="currentUser">The current user.</param>
    /// <returns>A collection of AuthReportReport objects.</returns>
    Task<IEnumerable<AuthReportReport>> GetReports(UserDTO currentUser, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a report by its ID.
    /// </summary>
    /// <param name="reportId">The ID of the report.</param>
    /// <returns>An AuthReportReport object.</returns>
    Task<AuthReportReport> GetReport(int reportId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a new report.
    /// </summary>
    /// <param name="report">The report to add.</param>
    /// <param name="currentUser">The current user.</param>
    /// <returns>True if the report was added successfully, otherwise false.</returns>
    Task<bool> AddReport(AuthReportReport report, UserDTO currentUser, CancellationToken cancellationToken = default);

    /// <summary>
    /// Edits an existing report.
    /// </summary>
    /// <param name="report">The report to edit.</param>
    /// <returns>True if the report was edited successfully, otherwise false.</returns>
    Task<bool> EditReport(AuthReportReport report, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a report by its ID.
    /// </summary>
    /// <param name="reportId">The ID of the report to delete.</param>
    /// <returns>True if the report was deleted successfully, otherwise false.</returns>
    Task<bool> DeleteReport(int reportId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports the current user has permission for.
    /// </summary>
    Task<IEnumerable<AuthReportReport>> GetReportPermision(UserDTO currentUser, CancellationToken cancellationToken = default);
}
