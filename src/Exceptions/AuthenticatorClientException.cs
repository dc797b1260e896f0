using System.Net;

namespace MiriMex.Authenticator.Client.Exceptions;

/// <summary>
/// Thrown when a PELVAVIOAuthenticator call fails. A subtype of
/// <see cref="HttpRequestException"/> on purpose: client code that already catches
/// <c>HttpRequestException</c> keeps working unchanged, while new code can catch this type and
/// read the call identity (<see cref="Method"/> / <see cref="Url"/>) and the response body.
/// </summary>
public sealed class AuthenticatorClientException : HttpRequestException
{
    /// <summary>The HTTP verb of the failed call, e.g. <c>POST</c>.</summary>
    public string Method { get; }

    /// <summary>The full URL that was called.</summary>
    public string Url { get; }

    /// <summary>The raw response body, or null when the failure happened before any response.</summary>
    public string? ResponseBody { get; }

    /// <summary>
    /// statusCode may be null for failures that happened before any response; it is handed to
    /// HttpRequestException so the existing StatusCode property works.
    /// </summary>
    public AuthenticatorClientException(string message, string method, string url, HttpStatusCode? statusCode, string? responseBody, Exception? inner = null)
        : base(message, inner, statusCode)
    {
        Method = method;
        Url = url;
        ResponseBody = responseBody;
    }

    /// <summary>
    /// Build the exception for a non-success response - shared by <see cref="CoreService"/>'s
    /// handler and the <c>ReadResponseDetailAsync</c> overloads, so both raise the same message.
    /// </summary>
    internal static AuthenticatorClientException FromResponse(HttpResponseMessage response, string? body, string problem, Exception? inner = null)
    {
        var call = CallInfo.From(response);
        var method = call.Method;
        var url = call.Url;
        // Produces text such as "404 Not Found". When the reason phrase is null, the enum name is
        // used, for example "404 NotFound".
        var status = $"{(int)response.StatusCode} {response.ReasonPhrase ?? response.StatusCode.ToString()}";
        var hint = HintFor(response.StatusCode);

        // This extra sentence is added only for a 404 when CallInfo found no server api level. The
        // 404 hint is never null, so appending to it is valid.
        if (response.StatusCode == HttpStatusCode.NotFound && call.ServerApiLevel == null)
            hint += " The server sent no api level header, so it predates client " + AuthenticatorApi.ClientVersion + ".";

        // An example message is "PELVAVIOAuthenticator call GET <url> failed: HTTP 404 Not Found,
        // the logo request failed."
        var message = $"PELVAVIOAuthenticator call {method} {url} failed: HTTP {status}, {problem}.";
        // Statuses without a hint, such as 400 or 409, get no "Likely cause" sentence.
        if (hint != null)
            message += " Likely cause: " + hint;

        return new AuthenticatorClientException(message, method, url, response.StatusCode, body, inner);
    }

    /// <summary>
    /// The remediation for a status, or null when there is nothing actionable to say.
    /// </summary>
    internal static string? HintFor(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed =>
            "the endpoint does not exist on this PELVAVIOAuthenticator instance. It is probably older than "
            + "the client package - update and rebuild PELVAVIOAuthenticator, or check TNTAUTHENTICATOR_BASE_URL.",
        HttpStatusCode.Unauthorized =>
            "the bearer token was missing or rejected. The caller's token may come from a different "
            + "PELVAVIOAuthenticator instance (check TNTAUTHENTICATOR_BASE_URL and the frontend's auth URL).",
        HttpStatusCode.Forbidden =>
            "the logged-in user lacks the permission this endpoint requires.",
        _ when (int)statusCode >= 500 =>
            "PELVAVIOAuthenticator hit a server error - check its logs.",
        _ => null
    };
}
