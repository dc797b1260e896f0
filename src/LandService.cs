/*
 * Wraps the land endpoints of a remote HTTP API as typed async calls on top of CoreService. Each
 * method builds a path under the "Lands" segment, sends one request through the inherited
 * SendAsync and disposes the response through using. Reads return a DTO or a collection, and the
 * single-item lookups turn a 404 into null. Writes return the server's ResponseDetailDTO. No state
 * is kept here beyond what the base class holds from the constructor.
 */
namespace MiriMex.Authenticator.Client;

using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using MelviLin.Models;
using MiriMex.Authenticator.Client.Lands;

public sealed class LandService : CoreService, ILandService
{
    public LandService(string baseUrl, string? bearerToken = null, string? externalKey = null,
        string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix)
    {
    }

    /// <summary>
    /// Takes an HttpClient from the caller. Here apiPrefix comes before externalKey, the reverse of
    /// the URL-based constructor, so positional arguments differ between the two.
    /// </summary>
    public LandService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey)
    {
    }

    public async Task<IEnumerable<LandDTO>> GetLands(CancellationToken cancellationToken = default)
    {
        // Builds the path straight from _apiPrefix rather than through Route, giving
        // "{prefix}/Lands" for the full list.
        using var response = await SendAsync(HttpMethod.Get, $"{_apiPrefix}/Lands", cancellationToken: cancellationToken);
        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadCollectionAsync<LandDTO>(response, cancellationToken);
    }

    public async Task<LandDTO?> GetLandById(int id, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Lands", id.ToString()), cancellationToken: cancellationToken);
        // Checked before ThrowIfFailedAsync so that a missing land yields null instead of taking
        // the failure path.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadBodyAsync<LandDTO>(response, cancellationToken);
    }

    public async Task<LandDTO?> GetLandByCadastralNumber(string cadastralNumber, CancellationToken cancellationToken = default)
    {
        // The number is trimmed and then escaped so it stays one path segment, e.g. " 12/3 "
        // becomes "12%2F3". A null argument throws at Trim before any request is sent.
        using var response = await SendAsync(HttpMethod.Get,
            Route("Lands", "ByCadastralNumber/" + Uri.EscapeDataString(cadastralNumber.Trim())),
            cancellationToken: cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadBodyAsync<LandDTO>(response, cancellationToken);
    }

    public async Task<IEnumerable<LandUseCategoryDTO>> GetLandUseCategories(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Lands", "UseCategories"), cancellationToken: cancellationToken);
        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadCollectionAsync<LandUseCategoryDTO>(response, cancellationToken);
    }

    public async Task<ResponseDetailDTO> AddLand(LandDTO land, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Lands", "AddLand"), land, cancellationToken: cancellationToken);
        // If no detail can be read from the response, callers still get a non-null result flagged
        // as an error with the fixed text "Request failed". The writes below use the same
        // fallback.
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }

    public async Task<ResponseDetailDTO> EditLand(int id, LandDTO land, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Lands", $"EditLand/{id}"), land, cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }

    public async Task<ResponseDetailDTO> SoftDeleteLand(int id, CancellationToken cancellationToken = default)
    {
        // Soft deletion is a POST with no body and the id in the path, not an HTTP DELETE.
        using var response = await SendAsync(HttpMethod.Post, Route("Lands", $"SoftDeleteLand/{id}"), cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }

    public async Task<ResponseDetailDTO> SetLandOwners(SetLandOwnersRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Lands", "SetOwners"), request, cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }
}
