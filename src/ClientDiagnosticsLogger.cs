using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MiriMex.Authenticator.Client.Diagnostics;
using MiriMex.Authenticator.Client.Exceptions;

namespace MiriMex.Authenticator.Client;

/// <summary>
/// Built-in client debug logging: a self-contained dump of requests and responses written to the console,
/// with no dependency on the consuming application's logging stack.
/// <para>
/// Debug output is off by default. It is switched on only when the environment variable
/// <c>TNTAUTHENTICATOR_CLIENT_DEBUG_LOGGING</c> is set to <c>true</c>. When a real
/// <see cref="ILoggerFactory"/> has been passed to <see cref="Configure"/>, every line goes to that logger;
/// otherwise lines at level warning and above go to <see cref="Console.Error"/>.
/// </para>
/// <para>
/// The <c>Authorization</c> header is written as <c>Bearer [REDACTED]</c>, URLs and bodies are run through
/// <see cref="SensitiveDataRedactor"/>, and detail values under sensitive keys are masked.
/// </para>
/// </summary>
internal static class ClientDiagnosticsLogger
{
    /// <summary>
    /// Stable category the client logs are written under, both on the console sink and through
    /// <see cref="ILogger"/>.
    /// </summary>
    public const string Category = "MiriMex.Authenticator.Client";

    /// <summary>
    /// Only the exact text "true" or "false" parses, in any letter case; an unset, empty or
    /// unparsable value leaves logging off. The value is read once per process, so changing the
    /// variable later has no effect.
    /// </summary>
    private static readonly bool _enabled =
        bool.TryParse(Environment.GetEnvironmentVariable("TNTAUTHENTICATOR_CLIENT_DEBUG_LOGGING"), out bool enabled) && enabled;

    /// <summary>
    /// Used as a concurrent set; only the key matters, and the byte value is never read. Entries
    /// are never removed, so each distinct key warns at most once for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _warnedOnce = new ConcurrentDictionary<string, byte>();

    private static ILogger? _logger;

    /// <summary>True when <c>TNTAUTHENTICATOR_CLIENT_DEBUG_LOGGING=true</c> (parsed once at type load).</summary>
    public static bool IsEnabled => _enabled;

    /// <summary>
    /// Connects the client to the consumer's logging pipeline. Idempotent — the first factory wins for the process.
    /// </summary>
    public static void Configure(ILoggerFactory loggerFactory)
    {
        // The check and the assignment are not atomic. Two threads calling this at the same moment
        // can both pass the check, and the last write then wins.
        if (loggerFactory != null && _logger == null)
        {
            _logger = loggerFactory.CreateLogger(Category);
        }
    }

    /// <summary>
    /// Single sink for every client diagnostic. Uses the configured <see cref="ILogger"/> when present;
    /// otherwise writes to <see cref="Console.Error"/>. Levels below warning are suppressed on this fallback.
    /// </summary>
    private static void Write(LogLevel level, string text, Exception? ex = null)
    {
        // A configured logger gets every level and does its own filtering. The console fallback
        // drops anything below Warning.
        if (_logger != null)
        {
            _logger.Log(level, ex, "{Message}", text);
            return;
        }

        // With no logger, the Information-level dumps from LogRequest, LogResponseAsync,
        // LogException, LogValidationError and LogSuccess produce no output even when debug
        // logging is on.
        if (level < LogLevel.Warning)
        {
            return;
        }

        Console.Error.WriteLine($"[{Category}] {level}: {text}");
    }

    /// <summary>Writes the line only the first time <paramref name="key"/> is seen in this process.</summary>
    public static void WarnOnce(string key, string message)
    {
        // TryAdd returns true only for the first caller with a given key. This makes the warning
        // write exactly once even when threads race.
        if (_warnedOnce.TryAdd(key, 0))
        {
            Write(LogLevel.Warning, message);
        }
    }

    /// <summary>
    /// Details of a non-success response, logged unconditionally at <c>Error</c>: the status code and
    /// likely cause (from <see cref="AuthenticatorClientException.HintFor"/>), a capped redacted body, and
    /// the URI, method and elapsed time of the call (<see cref="CallInfo"/>).
    /// </summary>
    public static void LogFailedResponse(HttpResponseMessage response, string responseBody)
    {
        CallInfo info = CallInfo.From(response);
        StringBuilder sb = new StringBuilder();
        // The status code is cast to int so the line shows the numeric code, for example 401, not
        // the enum name.
        sb.Append($"PELVAVIOAuthenticator call {info.Method} {info.Url} returned HTTP {(int) response.StatusCode} {response.ReasonPhrase}.");

        string? hint = AuthenticatorClientException.HintFor(response.StatusCode);
        if (hint != null)
        {
            sb.Append($" Likely cause: {hint}");
        }

        // The body is redacted and cut to 1000 characters so a large error page cannot flood the
        // log. This line is written whether or not debug logging is enabled.
        sb.Append($" Response body: {SensitiveDataRedactor.RedactBody(responseBody, 1000)} {info.Describe()}");
        Write(LogLevel.Error, sb.ToString());
    }

    /// <summary>
    /// The thrown client exception with a capped redacted body and the call details, at <c>Error</c>,
    /// attaching the underlying exception when there is one.
    /// </summary>
    public static void LogClientException(AuthenticatorClientException ex, HttpResponseMessage? response)
    {
        // The inner exception is passed separately so a configured ILogger can record its stack
        // trace. The message text itself carries only the outer message.
        Write(
            LogLevel.Error,
            $"{ex.Message} Response body: {SensitiveDataRedactor.RedactBody(ex.ResponseBody, 1000)} {CallInfo.From(response).Describe()}",
            ex.InnerException);
    }

    /// <summary>
    /// A call that never reached a status code: a request timeout (<paramref name="clientTimeout"/> names the
    /// <c>HttpClient.Timeout</c>), an unreachable host or another transport failure — logged with the call
    /// (URI/method/elapsed).
    /// </summary>
    public static void LogTransportFailure(CallInfo info, Exception ex, TimeSpan? clientTimeout)
    {
        // A TaskCanceledException counts as a timeout only when the caller passes the client
        // timeout. Without it, the exception is reported as a cancellation.
        string reason = ex switch
        {
            TaskCanceledException => clientTimeout.HasValue
                ? $"timed out after {info.Duration.TotalSeconds:0.#} s (HttpClient.Timeout = {clientTimeout.Value.TotalSeconds:0.#} s). " +
                    "PELVAVIOAuthenticator is slow or unreachable"
                : "was cancelled",
            HttpRequestException http =>
                $"could not reach PELVAVIOAuthenticator ({http.HttpRequestError}: {http.InnerException?.Message ?? http.Message}). " +
                    "Check TNTAUTHENTICATOR_BASE_URL, DNS/docker network and that the service is running",
            _ => $"failed with {ex.GetType().Name}: {ex.Message}",
        };

        Write(LogLevel.Error, $"PELVAVIOAuthenticator call {info.Method} {info.Url} {reason}. {info.Describe()}", ex);
    }

    /// <summary>
    /// Response-shape drift: the server sent fields that <paramref name="targetType"/> in this client version
    /// does not have. Logged once per method, URL and type as a warning, and only when debug logging is enabled.
    /// </summary>
    public static void LogShapeDrift(string methodName, Type targetType, IReadOnlyCollection<string> unknownFields, HttpResponseMessage? response)
    {
        if (!_enabled)
        {
            return; // A drift line costs a Warning per type per URL on every consumer; opt-in debug mode only.
        }
        // The dedupe key includes method, URL and full type name. The same drift on a different
        // URL, for example one with a different id, warns again.
        CallInfo info = CallInfo.From(response);
        WarnOnce(
            $"drift:{info.Method}:{info.Url}:{targetType.FullName}",
            $"Response shape drift on {info.Method} {info.Url}: server sent field(s) [{string.Join(", ", unknownFields)}] " +
                $"that {targetType.Name} in client {AuthenticatorApi.ClientVersion} does not have (read by {methodName}). " +
                "They are ignored - update the client package if a module needs them.");
    }

    /// <summary>
    /// Logs an outgoing request: method, redacted URL, content type, the headers (the bearer credential and
    /// other sensitive headers masked) and the body, JSON pretty-printed, redacted and capped to 2000 characters.
    /// Off unless debug logging is enabled.
    /// </summary>
    public static void LogRequest(HttpRequestMessage request)
    {
        if (!_enabled)
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"\n{new string('═', 100)}");
        sb.AppendLine("📤 CLIENT REQUEST");
        sb.AppendLine(new string('─', 100));
        sb.AppendLine($"Method: {request.Method}");
        sb.AppendLine($"URL: {SensitiveDataRedactor.RedactUrl(request.RequestUri?.ToString())}");
        sb.AppendLine($"Content-Type: {request.Content?.Headers.ContentType}");

        if (request.Headers.Any())
        {
            sb.AppendLine("Headers:");
            foreach (KeyValuePair<string, IEnumerable<string>> header in request.Headers)
            {
                // The Authorization check is case-sensitive on the key. Any other header key that
                // IsSensitive matches is fully masked.
                string value = header.Key == "Authorization"
                    ? "Bearer [REDACTED]"
                    : SensitiveDataRedactor.IsSensitive(header.Key)
                        ? "[REDACTED]"
                        : string.Join(", ", header.Value);
                sb.AppendLine($"  {header.Key}: {value}");
            }
        }

        if (request.Content != null)
        {
            try
            {
                // Diagnostics-only synchronous wait — debug logging is a debug aid, not a hot path.
                Task<string> readTask = request.Content.ReadAsStringAsync();
                // The wait is capped at 5 seconds. If the read has not finished by then, reading
                // Result still blocks until it completes, and any read failure lands in the catch
                // below.
                readTask.Wait(TimeSpan.FromSeconds(5));
                if (!string.IsNullOrEmpty(readTask.Result))
                {
                    sb.AppendLine("Request Body:");
                    sb.AppendLine(FormatJson(readTask.Result));
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Error reading request body: {ex.Message}");
            }
        }

        sb.AppendLine(new string('═', 100));
        Write(LogLevel.Information, sb.ToString());
    }

    /// <summary>
    /// Logs an incoming response: status code and reason, the call's URI/method/elapsed, response headers and
    /// the already-read body, JSON pretty-printed, redacted and capped to 3000 characters. Off unless debug
    /// logging is enabled.
    /// </summary>
    public static Task LogResponseAsync(HttpResponseMessage response, string? responseBody = null)
    {
        if (!_enabled)
        {
            return Task.CompletedTask;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"\n{new string('═', 100)}");
        sb.AppendLine("📥 SERVER RESPONSE");
        sb.AppendLine(new string('─', 100));
        sb.AppendLine($"Status Code: {(int) response.StatusCode} {response.StatusCode}");
        sb.AppendLine($"Reason: {response.ReasonPhrase}");
        sb.AppendLine($"Call: {CallInfo.From(response).Describe()}");
        sb.AppendLine($"Content-Type: {response.Content?.Headers.ContentType}");

        if (response.Headers.Any())
        {
            sb.AppendLine("Response Headers:");
            foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
            {
                // Unlike the request headers, response header values are written unmasked.
                sb.AppendLine($"  {header.Key}: {string.Join(", ", header.Value)}");
            }
        }

        if (!string.IsNullOrEmpty(responseBody))
        {
            sb.AppendLine("Response Body:");
            // Responses are capped at 3000 characters, request bodies at 2000 (the FormatJson
            // default).
            sb.AppendLine(FormatJson(responseBody, 3000));
        }

        sb.AppendLine(new string('═', 100));
        Write(LogLevel.Information, sb.ToString());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always writes at Error, even when debug logging is off. The body is redacted and capped at
    /// 2000 characters.
    /// </summary>
    public static void LogDeserializationError<T>(JsonException ex, string jsonBody, string methodName)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"\n{new string('X', 100)}");
        sb.AppendLine("[JSON DESERIALIZATION ERROR] The PELVAVIOAuthenticator response shape does not match this client version.");
        sb.AppendLine(new string('-', 100));
        sb.AppendLine($"Method: {methodName}");
        sb.AppendLine($"Target Type: {typeof(T).FullName}");
        sb.AppendLine($"Client version: {AuthenticatorApi.ClientVersion}");
        sb.AppendLine($"Exception: {ex.GetType().Name}");
        sb.AppendLine($"Message: {ex.Message}");
        sb.AppendLine($"Path: {ex.Path ?? "N/A"}");
        sb.AppendLine($"Line: {ex.LineNumber}, Column: {ex.BytePositionInLine}");
        sb.AppendLine(new string('-', 100));

        if (!string.IsNullOrEmpty(jsonBody))
        {
            sb.AppendLine("JSON Response (redacted, first 2000 chars):");
            sb.AppendLine(SensitiveDataRedactor.RedactBody(jsonBody, 2000));
        }

        sb.AppendLine(new string('X', 100));
        Write(LogLevel.Error, sb.ToString());
    }

    /// <summary>
    /// Logs a client-side exception when debug logging is enabled. Typed <see cref="AuthenticatorClientException"/>
    /// instances are already logged by <see cref="LogClientException"/> and <see cref="LogFailedResponse"/>, so
    /// they are skipped here to keep one entry per failure.
    /// </summary>
    public static void LogException(Exception ex, string methodName, string? additionalContext = null)
    {
        // Also returns early when logging is off. Typed client exceptions are skipped because they
        // are already logged elsewhere, keeping one entry per failure.
        if (!_enabled || ex is AuthenticatorClientException)
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"\n{new string('⚠', 100)}");
        sb.AppendLine("⚠\uFE0F  EXCEPTION IN CLIENT");
        sb.AppendLine(new string('─', 100));
        sb.AppendLine($"Method: {methodName}");
        sb.AppendLine($"Exception Type: {ex.GetType().FullName}");
        sb.AppendLine($"Message: {ex.Message}");
        sb.AppendLine($"Stack Trace:\n{ex.StackTrace}");

        if (ex.InnerException != null)
        {
            sb.AppendLine($"Inner Exception: {ex.InnerException.GetType().FullName}");
            sb.AppendLine($"Inner Message: {ex.InnerException.Message}");
        }

        if (!string.IsNullOrEmpty(additionalContext))
        {
            sb.AppendLine($"Context: {additionalContext}");
        }

        sb.AppendLine(new string('⚠', 100));
        Write(LogLevel.Information, sb.ToString());
    }

    public static void LogValidationError(string methodName, string issue, Dictionary<string, object?>? details = null)
    {
        if (!_enabled)
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"\n{new string('!', 100)}");
        sb.AppendLine("[VALIDATION ERROR]");
        sb.AppendLine(new string('-', 100));
        sb.AppendLine($"Method: {methodName}");
        sb.AppendLine($"Issue: {issue}");

        AppendDetails(sb, details);

        sb.AppendLine(new string('!', 100));
        Write(LogLevel.Information, sb.ToString());
    }

    public static void LogSuccess(string methodName, string message, Dictionary<string, object?>? details = null)
    {
        if (!_enabled)
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"\n{new string('=', 100)}");
        sb.AppendLine("[SUCCESS]");
        sb.AppendLine(new string('-', 100));
        sb.AppendLine($"Method: {methodName}");
        sb.AppendLine($"Message: {message}");

        AppendDetails(sb, details);

        sb.AppendLine(new string('=', 100));
        Write(LogLevel.Information, sb.ToString());
    }

    private static void AppendDetails(StringBuilder sb, Dictionary<string, object?>? details)
    {
        if (details is not { Count: > 0 })
        {
            return;
        }

        sb.AppendLine("Details:");
        foreach (KeyValuePair<string, object?> kvp in details)
        {
            // Values under sensitive keys are masked.
            string valueStr = SensitiveDataRedactor.IsSensitive(kvp.Key)
                ? SensitiveDataRedactor.Mask
                : kvp.Value as string ?? JsonSerializer.Serialize(kvp.Value);
            // Non-string values are serialized to JSON, so null shows as "null" and a number shows
            // as its digits.
            sb.AppendLine($"  {kvp.Key}: {valueStr}");
        }
    }

    private static string FormatJson(string json, int maxLength = 2000)
    {
        // Redact first so tokens/keys in the body never reach the sink.
        string formatted = SensitiveDataRedactor.RedactBody(json, int.MaxValue);
        try
        {
            using JsonDocument doc = JsonDocument.Parse(formatted);
            formatted = JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (JsonException)
        {
            // Not JSON - keep the redacted text as-is.
        }

        // Truncation happens after indenting, so the cap counts indentation characters too.
        return formatted.Length > maxLength ? formatted[..maxLength] + "\n[... truncated ...]" : formatted;
    }
}
