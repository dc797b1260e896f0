/*
 * Drives a two-step PIN check against the Authentication routes. StartPinVerificationAsync posts
 * the email and unit key, then VerifyPinAsync posts the same pair together with the PIN. Both send
 * through the inherited SendAsync and turn the response into a Result through ToResult.
 */
using MelviLin.DTOs.Authentication;
using MelviLin.Results;

namespace MiriMex.Authenticator.Client;

/// <summary>
/// Consumer adapter for the Authenticator authentication pipeline. Outcomes arrive as
/// <see cref="Result{T}"/>.
/// </summary>
public sealed class AuthenticationService : CoreService, IAuthenticationService
{
    public AuthenticationService(string baseUrl, string? bearerToken = null, string? externalKey = null, string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix)
    {
    }

    /// <summary>Form that reuses an existing <see cref="HttpClient"/>.</summary>
    public AuthenticationService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey)
    {
    }

    public async Task<Result> StartPinVerificationAsync(string email, string unitKey, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(
            HttpMethod.Post,
            Route("Authentication", "start-pin-verification"),
            new StartPinVerificationDTO
            {
                Email = email,
                UnitKey = unitKey,
            },
            cancellationToken);

        // Only the response is passed to ToResult here; no body is read for this step.
        return ToResult(response);
    }

    public async Task<Result<bool>> VerifyPinAsync(
        string email,
        string unitKey,
        string pinCode,
        CancellationToken cancellationToken = default)
    {
        // The DTO repeats the email and unit key from the start step alongside the PIN. The bool
        // body is read first, then passed with the response to ToResult.
        var response = await SendAsync(
            HttpMethod.Post,
            Route("Authentication", "pin-verification"),
            new PinVerificationDTO
            {
                Email = email,
                UnitKey = unitKey,
                PinCode = pinCode,
            },
            cancellationToken);

        // The resource answers with a bare bool body.
        return ToResult(await ReadBodyAsync<bool>(response, cancellationToken), response);
    }
}
