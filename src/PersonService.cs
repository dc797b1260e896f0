/*
 * Calls the person endpoints of the remote API through CoreService, sending one request per method
 * under the "Person" segment. Lookups return a collection, a PersonDTO, or null on 404. Writes
 * return the server's ResponseDetailDTO, or a fixed "Request failed" error detail when none can be
 * read. Each method builds only the path and, for writes that carry data, a JSON body.
 */
namespace MiriMex.Authenticator.Client;

using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User;
using MelviLin.Models.User;
using MelviLin.Models;

public sealed class PersonService : CoreService, IPersonService
{
    public PersonService(string baseUrl, string? bearerToken = null, string? externalKey = null,
        string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix)
    {
    }

    public PersonService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey)
    {
    }

    public async Task<IEnumerable<PersonDTO>> GetAllPersons(UserDTO currentUser, int? unitId,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Person", "GetAllPersons"), cancellationToken: cancellationToken);
        return await ReadCollectionAsync<PersonDTO>(response, cancellationToken);
    }

    public async Task<PersonDTO?> GetPersonById(int id, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Person", id.ToString()), cancellationToken: cancellationToken);
        // The pattern test means the same as ==. Only 404 becomes null, and other statuses go to
        // ReadBodyAsync.
        if (response.StatusCode is HttpStatusCode.NotFound) return null;
        return await ReadBodyAsync<PersonDTO>(response, cancellationToken);
    }

    public async Task<PersonDTO?> GetPersonByCnp(string cnp, CancellationToken cancellationToken = default)
    {
        // The CNP is trimmed and escaped into one path segment, and a null argument throws at Trim
        // before any request. The 404 check comes before ThrowIfFailedAsync, so an unknown CNP
        // yields null instead of taking the failure path.
        using var response = await SendAsync(HttpMethod.Get, Route("Person", "GetPersonByCnp/" + Uri.EscapeDataString(cnp.Trim())), cancellationToken: cancellationToken);
        if (response.StatusCode is HttpStatusCode.NotFound) return null;
        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadBodyAsync<PersonDTO>(response, cancellationToken);
    }

    public async Task<ResponseDetailDTO> AddPerson(PersonDTO personDto, UserDTO currentUser, int unitId,
        CancellationToken cancellationToken = default)
    {
        // This overload and the next post the same DTO to the same "AddPerson" route, so either
        // one produces the same request path and body.
        using var response = await SendAsync(HttpMethod.Post, Route("Person", "AddPerson"),
            personDto, cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }

    public async Task<ResponseDetailDTO> AddPerson(PersonDTO personDto, UserDTO currentUser,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Person", "AddPerson"),
            personDto, cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }

    public async Task<ResponseDetailDTO> EditPerson(int id, PersonDTO personDto, UserDTO currentUser,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Person", $"EditPerson/{id}"),
            personDto, cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }

    public async Task<ResponseDetailDTO> DeletePerson(int id, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        // Hard deletion uses HTTP DELETE. SoftDeletePerson below uses PUT on its own route, and
        // neither sends a body.
        using var response = await SendAsync(HttpMethod.Delete, Route("Person", $"DeletePerson/{id}"), cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }

    public async Task<ResponseDetailDTO> SoftDeletePerson(int id, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Put, Route("Person", $"SoftDeletePerson/{id}"), cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }

    public async Task<ResponseDetailDTO> SyncPersonAddresses(int personId, List<AddressDTO> addresses,
        UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        // The whole address list is the request body, posted to "{personId}/addresses" directly
        // under the Person segment, e.g. person 5 gives "5/addresses".
        using var response = await SendAsync(HttpMethod.Post, Route("Person", $"{personId}/addresses"), addresses, cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }
}
