/*
 * Wraps the report endpoints of the remote API through CoreService, with each method sending one
 * request under the "Reports" segment using lower-camel action names. Reads return
 * AuthReportReport items, or null on 404 for a single report. Add, edit and delete return the
 * boolean that ReadBoolAsync takes from the response.
 */
namespace MiriMex.Authenticator.Client;

using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User;
using MelviLin.Models.User;

public sealed class ReportService : CoreService, IReportService
{
    public ReportService(string baseUrl, string? bearerToken = null, string? externalKey = null,
        string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix)
    {
    }

    public ReportService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey)
    {
    }

    public async Task<IEnumerable<AuthReportReport>> GetReports(UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Reports", "getReports"), cancellationToken: cancellationToken);
        return await ReadCollectionAsync<AuthReportReport>(response, cancellationToken);
    }

    public async Task<AuthReportReport?> GetReport(int reportId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Reports", $"getReport/{reportId}"), cancellationToken: cancellationToken);
        // Only 404 maps to null; other statuses are handed to ReadBodyAsync.
        if (response.StatusCode is HttpStatusCode.NotFound) return null;
        return await ReadBodyAsync<AuthReportReport>(response, cancellationToken);
    }

    public async Task<bool> AddReport(AuthReportReport report, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        // The report object is posted as the body to a fixed route.
        using var response = await SendAsync(HttpMethod.Post, Route("Reports", "addReport"), report, cancellationToken: cancellationToken);
        return await ReadBoolAsync(response, cancellationToken);
    }

    public async Task<bool> EditReport(AuthReportReport report, CancellationToken cancellationToken = default)
    {
        // Edits use PUT with the report as the body. Unlike DeleteReport, the path carries no id.
        using var response = await SendAsync(HttpMethod.Put, Route("Reports", "editReport"), report, cancellationToken: cancellationToken);
        return await ReadBoolAsync(response, cancellationToken);
    }

    public async Task<bool> DeleteReport(int reportId, CancellationToken cancellationToken = default)
    {
        // Deletion uses HTTP DELETE with the id in the path and no body, e.g. report 9 gives
        // "deleteReport/9".
        using var response = await SendAsync(HttpMethod.Delete, Route("Reports", $"deleteReport/{reportId}"), cancellationToken: cancellationToken);
        return await ReadBoolAsync(response, cancellationToken);
    }

    public async Task<IEnumerable<AuthReportReport>> GetReportPermision(UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        // Same request shape as GetReports but on the "getReportPermision" route, with the route
        // name kept as spelled.
        using var response = await SendAsync(HttpMethod.Get, Route("Reports", "getReportPermision"), cancellationToken: cancellationToken);
        return await ReadCollectionAsync<AuthReportReport>(response, cancellationToken);
    }
}
