/*
 * Calls PELVAVIOAuthenticator's unit, unit details and unit locality endpoints and turns each
 * response into DTOs. Every method builds a path with the inherited Route helper, sends it through
 * SendAsync with an optional body object, and hands the still-open response to one inherited
 * reader. The using declaration keeps the response alive until that reader has finished. Lookups
 * by id or key map HTTP 404 to null, and writes fall back to a fixed "Request failed" detail. The
 * logo call is the only one that reads raw bytes and throws AuthenticatorClientException itself.
 */
using System.Net;
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User;
using MelviLin.Models;
using MelviLin.Models.User;
using MelviLin.Results;
using MiriMex.Authenticator.Client.Contracts;
using MiriMex.Authenticator.Client.Exceptions;

namespace MiriMex.Authenticator.Client;

/// <summary>
/// HTTP client for PELVAVIOAuthenticator's unit catalog. The <c>currentUser</c> parameters are
/// accepted but not sent, as in <see cref="UserService"/>.
/// </summary>
public sealed class UnitService : CoreService, IUnitService
{
    /// <summary>
    /// Both constructors only forward to CoreService. The string form takes a base URL plus an
    /// optional bearer token and external key, and the other form takes a caller-supplied
    /// HttpClient.
    /// </summary>
    public UnitService(string baseUrl, string? bearerToken = null, string? externalKey = null, string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix) { }

    public UnitService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey) { }

    public async Task<IEnumerable<UnitNameDTO>> GetAllUnitsNames(UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Unit", "GetAllUnitsNames"), null, cancellationToken);
        return await ReadCollectionAsync<UnitNameDTO>(response, cancellationToken);
    }

    public async Task<IEnumerable<UnitDTO>> GetAllUnits(UserDTO currentUser, int languageId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Unit", "GetAllUnits"), null, cancellationToken);
        return await ReadCollectionAsync<UnitDTO>(response, cancellationToken);
    }

    public async Task<UnitDTO?> GetUnitById(int id, UserDTO currentUser, int languageId, CancellationToken cancellationToken = default)
    {
        // The id goes into the path as its decimal text, e.g. 42 gives Route("Unit", "42"). The
        // 404 check runs before ReadBodyAsync, so a missing unit becomes null without going
        // through the body reader.
        using var response = await SendAsync(HttpMethod.Get, Route("Unit", id.ToString()), null, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        return await ReadBodyAsync<UnitDTO>(response, cancellationToken);
    }

    /// <summary>
    /// <c>POST /api/Unit/AddUnit</c>.
    /// </summary>
    public async Task<ResponseDetailDTO> AddUnit(UnitDTO unitDto, UserDTO currentUser, int languageId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Unit", "AddUnit"), unitDto, cancellationToken);
        // AddUnit alone passes "unitResponse" to the reader. When the reader yields null, the
        // caller still gets a non-null ResponseDetailDTO built from "Request failed" and true.
        return await ReadResponseDetailAsync(response, cancellationToken, "unitResponse")
               ?? new ResponseDetailDTO("Request failed", true);
    }

    /// <summary>
    /// <c>PUT /api/Unit/EditUnit/{id}</c>. <paramref name="id"/> is the route key; the body is
    /// the full unit DTO.
    /// </summary>
    public async Task<ResponseDetailDTO> EditUnit(int id, UnitDTO unitDto, UserDTO currentUser, int languageId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Put, Route("Unit", $"EditUnit/{id}"), unitDto, cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    /// <summary>
    /// <c>DELETE /api/Unit/DisableUnit/{id}</c>.
    /// </summary>
    public async Task<ResponseDetailDTO> DisableUnit(int id, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Delete, Route("Unit", $"DisableUnit/{id}"), null, cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    public async Task<UnitDTO?> GetUnitByUniqueIdentifier(string uniqueIdentifier, CancellationToken cancellationToken = default)
    {
        // The key is escaped with Uri.EscapeDataString so it stays one path segment, e.g. "a/b c"
        // becomes "a%2Fb%20c". The route is then passed through WithExternalKey.
        using var response = await SendAsync(HttpMethod.Get, WithExternalKey(Route("Unit", "get-unique/" + System.Uri.EscapeDataString(uniqueIdentifier))), null, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        return await ReadBodyAsync<UnitDTO>(response, cancellationToken);
    }

    /// <summary>
    /// <c>GET /api/UnitDetails/GetByUnitKey/{uniqueIdentifier}</c>. Returns null on HTTP 404.
    /// </summary>
    public async Task<UnitDetailsDTO?> GetUnitDetailsByUnitKey(string uniqueIdentifier, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, WithExternalKey(Route("UnitDetails", "GetByUnitKey/" + System.Uri.EscapeDataString(uniqueIdentifier))), null, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        return await ReadBodyAsync<UnitDetailsDTO>(response, cancellationToken);
    }

    /// <summary>
    /// <c>GET /api/UnitLocalities/GetByUnitKey/{uniqueIdentifier}</c>, read as a collection and
    /// returned as a flat list. Returns null on HTTP 404.
    /// </summary>
    public async Task<List<UnitLocalityDTO>?> GetUnitLocalitiesByUnitKey(string uniqueIdentifier, CancellationToken cancellationToken = default)
    {
        // This uses the same escaping and WithExternalKey step as the other key lookups, and a 404
        // returns null before the collection reader runs.
        using var response = await SendAsync(HttpMethod.Get, WithExternalKey(Route("UnitLocalities", "GetByUnitKey/" + System.Uri.EscapeDataString(uniqueIdentifier))), null, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        return await ReadCollectionAsync<UnitLocalityDTO>(response, cancellationToken);
    }

    /// <summary>
    /// <c>GET /api/UnitDetails/Logo/{uniqueIdentifier}?variant=...</c> - the unit's logo bytes.
    /// The body is raw bytes, not a JSON envelope; the content type is the response's own.
    /// Returns null on HTTP 404 or an empty body.
    /// </summary>
    /// <param name="variant">
    /// The logo variant. Null or blank means <c>Default</c>.
    /// </param>
    public async Task<UnitLogoResult?> GetUnitLogo(string uniqueIdentifier, string? variant = UnitLogoVariants.Default, CancellationToken cancellationToken = default)
    {
        // Blank variants such as "" or "  " are replaced here, so neither the query string nor the
        // returned Variant ever carries an empty value.
        if (string.IsNullOrWhiteSpace(variant))
            variant = UnitLogoVariants.Default;

        // The key and the variant are escaped separately, and the query string is appended to the
        // path segment. For example, key "u1" and a null variant give "Logo/u1?variant=" followed
        // by the escaped Default value.
        var route = Route(
            "UnitDetails",
            "Logo/" + System.Uri.EscapeDataString(uniqueIdentifier) + "?variant=" + System.Uri.EscapeDataString(variant));

        using var response = await SendAsync(HttpMethod.Get, route, null, cancellationToken);
        // 404 is handled before the general failure branch, so a missing logo is null rather than
        // an exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        if (!response.IsSuccessStatusCode)
        {
            // Any other non-success status reads the body as text for the exception. For example,
            // a 500 becomes "PELVAVIOAuthenticator call GET <url> failed: HTTP 500 Internal Server
            // Error, the logo request failed. Likely cause: PELVAVIOAuthenticator hit a server
            // error - check its logs."
            var body = response.Content != null ? await response.Content.ReadAsStringAsync(cancellationToken) : null;
            throw AuthenticatorClientException.FromResponse(response, body, "the logo request failed");
        }

        // An empty byte array gives null, the same as 404, so callers cannot tell the two apart. A
        // missing Content-Type header falls back to application/octet-stream.
        var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (content.Length == 0)
            return null;

        return new UnitLogoResult
        {
            Content = content,
            ContentType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream",
            Variant = variant
        };
    }

    /// <summary>
    /// <c>PUT /api/Unit/{id}/addresses</c> - replace the unit's addresses.
    /// </summary>
    public async Task<ResponseDetailDTO> SyncUnitAddresses(int id, List<AddressDTO> addresses, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        // The address list is the whole request body and the id is part of the path, e.g. id 7
        // gives Route("Unit", "7/addresses").
        using var response = await SendAsync(HttpMethod.Put, Route("Unit", $"{id}/addresses"), addresses, cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }
}
