/*
 * Wraps the Address routes: each public method builds a path with Route, sends it through the
 * inherited SendAsync, and hands the response to one of the inherited readers. Reads return DTOs
 * or a collection, and GetAddressById turns a 404 into null. Writes fall back to a fixed failure
 * ResponseDetailDTO whenever the reader yields null. No state is kept here beyond what the base
 * class holds.
 */
using System.Net.Http.Json;
using TalviLix.Models.ContextGeneral;
using MelviLin.Models;

namespace MiriMex.Authenticator.Client;

/// <summary>
/// Consumer adapter for the Authenticator address registry. This type only owns the
/// routes and payload shapes; request and envelope handling come from <see cref="CoreService"/>.
/// </summary>
public sealed class AddressService : CoreService, IAddressService
{
    /// <summary>
    /// The two constructors take apiPrefix and externalKey in different positions, so passing them
    /// by name avoids swapping the two strings.
    /// </summary>
    public AddressService(string baseUrl, string? bearerToken = null, string? externalKey = null, string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix)
    {
    }

    /// <summary>Form that reuses an existing <see cref="HttpClient"/>.</summary>
    public AddressService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey)
    {
    }

    public async Task<IEnumerable<AddressDTO>> GetAllAddresses(CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Get, Route("Address", "GetAllAddresses"), cancellationToken: cancellationToken);
        // No ThrowIfFailedAsync call comes before this read, so what a failed status produces is
        // decided by ReadCollectionAsync alone.
        return await ReadCollectionAsync<AddressDTO>(response, cancellationToken);
    }

    public async Task<AddressDTO?> GetAddressById(int id, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Get, Route("Address", id.ToString()), cancellationToken: cancellationToken);
        // Only 404 maps to null. For example, id 42 sends Route("Address", "42"): a 404 returns
        // null, while any other status goes on to ReadBodyAsync.
        return response.StatusCode == System.Net.HttpStatusCode.NotFound
            ? null
            : await ReadBodyAsync<AddressDTO>(response, cancellationToken);
    }

    public async Task<ResponseDetailDTO> AddAddress(AddressDTO addressDto, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Post, Route("Address", "AddAddress"), addressDto, cancellationToken);
        // The ?? fallback keeps the return non-null, so callers can inspect the ResponseDetailDTO
        // without a null check.
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    public async Task<ResponseDetailDTO> AddAddresses(List<AddressDTO> addressesDto, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Post, Route("Address", "AddAddresses"), addressesDto, cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    public async Task<ResponseDetailDTO> EditAddress(int id, AddressDTO addressDto, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Post, Route("Address", $"EditAddress/{id}"), addressDto, cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    public async Task<ResponseDetailDTO> DeleteAddress(int id, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Delete, Route("Address", $"DeleteAddress/{id}"), cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }
}
