/*
 * Exposes the paper endpoints of the remote API through CoreService, with one HTTP request per
 * method under the "Paper" segment. The lookup returns a PaperDTO, or null on 404. The write calls
 * return the server's ResponseDetailDTO, or a fixed "Request failed" error detail when none can be
 * read.
 */
namespace MiriMex.Authenticator.Client;

using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using TalviLix.Models.User;
using MelviLin.Models;

public sealed class PaperService : CoreService, IPaperService
{
    public PaperService(string baseUrl, string? bearerToken = null, string? externalKey = null,
        string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix)
    {
    }

    public PaperService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey)
    {
    }

    public async Task<PaperDTO?> GetPaperById(int id, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Paper", id.ToString()), cancellationToken: cancellationToken);
        // Only 404 is mapped to null here. Any other status goes straight to ReadBodyAsync, so how
        // other failures surface depends on that helper.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        return await ReadBodyAsync<PaperDTO>(response, cancellationToken);
    }

    public async Task<ResponseDetailDTO> AddPaper(PaperDTO paperDto, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Paper", "AddPaper"), paperDto, cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }

    public async Task<ResponseDetailDTO> EditPaper(int id, PaperDTO paperDto, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Paper", $"EditPaper/{id}"), paperDto, cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }

    public async Task<ResponseDetailDTO> AddPersonPaper(int personId, int paperId, CancellationToken cancellationToken = default)
    {
        // Both ids travel in the path with no request body, e.g. person 7 and paper 12 give
        // "AddPersonPaper/7/12".
        using var response = await SendAsync(HttpMethod.Post, Route("Paper", $"AddPersonPaper/{personId}/{paperId}"), cancellationToken: cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
            ?? new ResponseDetailDTO("Request failed", isErr: true);
    }
}
