/*
 * Holds one request's method, redacted URL, correlation id, timing and server headers on the
 * request's Options under Key. From recovers this record from a response, and Describe formats it.
 */
using MiriMex.Authenticator.Client.Diagnostics;

namespace MiriMex.Authenticator.Client;

/// <summary>
/// Per-request diagnostics, stored on <see cref="HttpRequestMessage.Options"/>.
/// </summary>
internal sealed record CallInfo(string Method, string Url, string CorrelationId)
{
    /// <summary>The options key under which the per-request diagnostics travel.</summary>
    public static readonly HttpRequestOptionsKey<CallInfo> Key = new("PELVAVIOAuthenticator.CallInfo");

    public TimeSpan Duration { get; set; }
    public string? ServerVersion { get; set; }
    public string? ServerApiLevel { get; set; }

    public static CallInfo From(HttpResponseMessage response)
    {
        // The stored instance is returned as is, with any Duration and server values already set
        // on it. Without one, a fresh record gets the "?" and "-" placeholders.
        if (response.RequestMessage is { } request
            && request.Options.TryGetValue(Key, out var info))
        {
            return info;
        }

        return new CallInfo(
            response.RequestMessage?.Method.Method ?? "?",
            SensitiveDataRedactor.RedactUrl(response.RequestMessage?.RequestUri?.ToString()),
            "-");
    }

    /// <summary>
    /// The :0 format rounds, so 12.6 ms prints as 13 ms.
    /// </summary>
    public string Describe() =>
        $"[correlation {CorrelationId}, {Duration.TotalMilliseconds:0} ms, " +
        $"server {ServerVersion ?? "?"} / api level {ServerApiLevel ?? "none"}, " +
        $"client {AuthenticatorApi.ClientVersion}]";
}
