/*
 * Sends a third-party resolve request through CoreService and folds the outcome into a (Result,
 * Error) pair, with Result set only on a successful, non-empty reply.
 */
namespace MiriMex.Authenticator.Client;

using System.Net.Http.Json;
using TalviLix.Models.User.DTOs;
using MelviLin.Models;

public sealed class ThirdPartyService : CoreService, IThirdPartyService
{
    public ThirdPartyService(string baseUrl, string? bearerToken = null, string? externalKey = null,
        string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix)
    {
    }

    public ThirdPartyService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey)
    {
    }

    public async Task<(ThirdPartyResolveResult? Result, ResponseDetailDTO? Error)> Resolve(
        ThirdPartyResolveRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("ThirdParty", "Resolve"), request, cancellationToken: cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            var result = await ReadBodyAsync<ThirdPartyResolveResult>(response, cancellationToken);
            // Success still carries a non-error "OK" detail, so callers should test Result rather
            // than test Error for null.
            return result is null
                ? (null, new ResponseDetailDTO("Empty response", isErr: true))
                : (result, new ResponseDetailDTO("OK"));
        }

        // A 400 whose detail has a message is returned with Err forced to true. A detail without a
        // message, or a body that fails to parse as JSON, falls through to the generic text, e.g.
        // "Request failed (400 Bad Request).".
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            try
            {
                var detail = await ReadResponseDetailAsync(response, cancellationToken);
                if (detail is not null && !string.IsNullOrWhiteSpace(detail.Message))
                {
                    detail.Err = true;
                    return (null, detail);
                }
            }
            catch (System.Text.Json.JsonException) { /* fall through to generic error */ }
        }

        // A 403 gets a fixed text naming the permissions involved. Any other status reports its
        // number and reason phrase.
        var message = response.StatusCode == System.Net.HttpStatusCode.Forbidden
            ? "Forbidden: the user lacks the permission needed for this operation " +
              "(ViewBankAccounts to look up; EditCompanies / EditPersons / EditBankAccounts to create)."
            : $"Request failed ({(int)response.StatusCode} {response.ReasonPhrase}).";

        return (null, new ResponseDetailDTO(message, isErr: true));
    }
}
