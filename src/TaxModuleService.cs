/*
 * Queries a tax module through the remote API's "External" routes and hands back the raw outcome
 * instead of a typed DTO. Both public methods build a route from the unit id and an escaped CNP,
 * send a GET through CoreService, and pass the response to ToRawResponseAsync. That helper records
 * the status code and sorts the body into Body, ErrorMessage and IsConfigured.
 */
namespace MiriMex.Authenticator.Client;

using System.Net.Http.Json;
using MelviLin.DTOs.TaxModule;
using MiriMex.Authenticator.Client.Contracts;

public sealed class TaxModuleService : CoreService, ITaxModuleService
{
    public TaxModuleService(string baseUrl, string? bearerToken = null, string? externalKey = null,
        string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix)
    {
    }

    public TaxModuleService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey)
    {
    }

    public async Task<TaxModuleRawResponse> SearchTaxModulePayerAsync(int unitId, string cnp,
        bool concatTaxName, CancellationToken cancellationToken = default)
    {
        // The flag is written as lowercase "true" or "false" because bool.ToString would give
        // "True" or "False". The query string is part of the text handed to Route.
        var route = Route("External", $"taxmodule/{unitId}/searchPayer/{Uri.EscapeDataString(cnp)}" +
                    $"?concatTaxName={(concatTaxName ? "true" : "false")}");
        using var response = await SendAsync(HttpMethod.Get, route, cancellationToken: cancellationToken);
        return await ToRawResponseAsync(response, cancellationToken);
    }

    public async Task<TaxModuleRawResponse> GetTaxModulePayerDeclarationsAsync(int unitId, string cnp,
        CancellationToken cancellationToken = default)
    {
        var route = Route("External", $"taxmodule/{unitId}/payerDeclarations/{Uri.EscapeDataString(cnp)}");
        using var response = await SendAsync(HttpMethod.Get, route, cancellationToken: cancellationToken);
        return await ToRawResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// On success the body goes to Body. On failure the body first goes to ErrorMessage. If it is a
    /// JSON object with a boolean isConfigured, ErrorMessage becomes its "message" text (or null)
    /// and the method returns without setting Body, e.g. {"isConfigured":false,"message":"x"} gives
    /// IsConfigured false and ErrorMessage "x". Any other non-blank failure body ends up in both
    /// ErrorMessage and Body.
    /// </summary>
    private static async Task<TaxModuleRawResponse> ToRawResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A null Content yields a null body, which skips the JSON step on failure.
        var body = response.Content is null ? null : await response.Content.ReadAsStringAsync(cancellationToken);
        var raw = new TaxModuleRawResponse { StatusCode = (int)response.StatusCode };

        if (response.IsSuccessStatusCode)
        {
            raw.Body = body;
            return raw;
        }

        raw.ErrorMessage = body;

        // Attempt to extract the TaxModule's "isConfigured" flag from the body.
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("isConfigured", out var isCfg) &&
                    (isCfg.ValueKind == System.Text.Json.JsonValueKind.True ||
                     isCfg.ValueKind == System.Text.Json.JsonValueKind.False))
                {
                    raw.IsConfigured = isCfg.GetBoolean();
                    raw.ErrorMessage = doc.RootElement.TryGetProperty("message", out var msgProp)
                        ? msgProp.GetString()
                        : null;
                    return raw;
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Body wasn't JSON – keep raw.Body populated below so callers can log it.
            }

            raw.Body = body;
        }

        return raw;
    }
}
