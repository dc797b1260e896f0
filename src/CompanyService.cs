/*
 * Wraps the company endpoints. Each method builds a path with Route, sends it through the
 * inherited SendAsync, checks the status, then reads the body into DTOs. The constructors only
 * pass a base URL, token, key and prefix, or a shared HttpClient, on to CoreService, which every
 * call then goes through. The single-company lookups turn 404 into null before the failure check.
 * The ANAF lookups trim their input, and AddCompany hands back a response detail instead of
 * checking the status itself.
 */
using System.Net;
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User.DTOs;
using MelviLin.Models;

namespace MiriMex.Authenticator.Client;

/// <summary>
/// Typed client for the <c>api/Company</c> controller — company master data plus the ANAF company lookups.
/// </summary>
public sealed class CompanyService : CoreService, ICompanyService
{
    /// <summary>Creates a client that owns its <see cref="HttpClient"/> against <paramref name="baseUrl"/>.</summary>
    public CompanyService(string baseUrl, string? bearerToken = null, string? externalKey = null, string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix) { }

    /// <summary>Creates a client over a shared, pre-configured <paramref name="httpClient"/> (its owner keeps ownership).</summary>
    public CompanyService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey) { }

    /// <inheritdoc/>
    public async Task<IEnumerable<CompanyDTO>> GetAllCompanies(CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response = await SendAsync(HttpMethod.Get, Route("Company", "GetAllCompanies"),
            body: null, cancellationToken: cancellationToken);
        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadCollectionAsync<CompanyDTO>(response, cancellationToken, "data");
    }

    /// <inheritdoc/>
    public async Task<CompanyDTO?> GetCompanyById(int id, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response = await SendAsync(HttpMethod.Get, Route("Company", id.ToString()),
            body: null, cancellationToken: cancellationToken);
        // The 404 test runs before ThrowIfFailedAsync, so a missing company yields null instead of
        // taking the failure path.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadBodyAsync<CompanyDTO>(response, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<CompanyDTO?> GetCompanyByCif(string cif, CancellationToken cancellationToken = default)
    {
        // The CIF is trimmed and then escaped with Uri.EscapeDataString, so a value holding '/' or
        // spaces stays one path segment (for example "a/b" becomes "a%2Fb"). A null cif throws on
        // Trim before any request is sent.
        HttpResponseMessage response = await SendAsync(HttpMethod.Get,
            Route("Company", "GetCompanyByCif/" + Uri.EscapeDataString(cif.Trim())),
            body: null, cancellationToken: cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadBodyAsync<CompanyDTO>(response, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<AnafCompanyDTO> GetAnafCompanyData(string cui, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response = await SendAsync(HttpMethod.Get,
            Route("Company", "GetAnafData/" + Uri.EscapeDataString(cui.Trim())),
            body: null, cancellationToken: cancellationToken);
        // The fallback DTO carries the trimmed cui, so it matches the value that went into the
        // URL.
        await ThrowIfFailedAsync(response, cancellationToken);

        // A missing body is treated as not found rather than failing.
        return await ReadBodyAsync<AnafCompanyDTO>(response, cancellationToken)
            ?? new AnafCompanyDTO { Cui = cui.Trim(), Found = false };
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<AnafCompanyDTO>> GetAnafCompaniesData(
        IEnumerable<string> cuis,
        CancellationToken cancellationToken = default)
    {
        // Blank or null entries are dropped, then the rest are trimmed and de-duplicated with
        // ordinary case-sensitive string equality. For example, [" RO1 ", "RO1", " "] becomes
        // ["RO1"].
        List<string> normalized = cuis.Where(static c => !string.IsNullOrWhiteSpace(c)).Select(static c => c.Trim()).Distinct().ToList();
        // When nothing is left after normalizing, no HTTP call is made at all.
        if (normalized.Count == 0)
        {
            return Array.Empty<AnafCompanyDTO>();
        }

        // The normalized list itself is serialized as the POST body.
        HttpResponseMessage response = await SendAsync(HttpMethod.Post, Route("Company", "GetAnafDataBatch"),
            body: normalized, cancellationToken: cancellationToken);
        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadCollectionAsync<AnafCompanyDTO>(response, cancellationToken, "data");
    }

    /// <inheritdoc/>
    public async Task<ResponseDetailDTO> AddCompany(CompanyDTO companyDto, CancellationToken cancellationToken = default)
    {
        // The route is built from nameof(AddCompany), so renaming this method also changes the URL
        // path it posts to.
        HttpResponseMessage response = await SendAsync(HttpMethod.Post, Route("Company", nameof(AddCompany)),
            body: companyDto, cancellationToken: cancellationToken);
        // This method has no ThrowIfFailedAsync call. Whatever ReadResponseDetailAsync returns is
        // passed through, and a null result is replaced by a ("Request failed", true) detail.
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", true);
    }
}
