using System.Net.Http.Json;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiriMex.Authenticator.Client.Diagnostics;
using MiriMex.Authenticator.Client.Exceptions;
using MelviLin.Models;
using MelviLin.Results;

namespace MiriMex.Authenticator.Client
{
    public abstract class CoreService : IDisposable
    {
        protected const string DefaultApiPrefix = "api";

        protected readonly HttpClient _httpClient;
        protected readonly bool _ownsClient;
        protected readonly string _apiPrefix;
        protected readonly string? _externalKey;

        protected readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            ReferenceHandler = ReferenceHandler.IgnoreCycles
        };

        protected CoreService(string baseUrl, string? bearerToken = null, string? externalKey = null, string apiPrefix = DefaultApiPrefix)
            : this(CreateHttpClient(baseUrl, bearerToken), apiPrefix, externalKey, ownsClient: true)
        {
        }

        protected CoreService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
            : this(httpClient, apiPrefix, externalKey, ownsClient: false)
        {
        }

        private CoreService(HttpClient httpClient, string apiPrefix, string? externalKey, bool ownsClient)
        {
            _httpClient = httpClient;
            // Slashes are trimmed so "/api/" and "api" both give routes like "api/users/get" that
            // resolve relative to the base address.
            _apiPrefix = apiPrefix.Trim('/');
            _externalKey = externalKey;
            _ownsClient = ownsClient;
        }

        private static HttpClient CreateHttpClient(string baseUrl, string? bearerToken)
        {
            // The base URL must be absolute; a relative one throws here, during construction.
            var client = new HttpClient { BaseAddress = new Uri(baseUrl, UriKind.Absolute) };
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }
            return client;
        }

        public void Dispose()
        {
            // A client passed in by the caller belongs to the caller, so it is only disposed when
            // this class created it.
            if (_ownsClient)
            {
                _httpClient.Dispose();
            }
        }

        /// <summary>
        /// Routes have no leading slash, so they append to the base address path instead of
        /// replacing it.
        /// </summary>
        protected string Route(string controller, string action) => $"{_apiPrefix}/{controller}/{action}";

        private static string? GetBearerTokenFromHttpContext()
        {
            try
            {
                // A new HttpContextAccessor still sees the current request, because its context is
                // held in an async-local shared by all instances.
                var accessor = new Microsoft.AspNetCore.Http.HttpContextAccessor();
                var context = accessor.HttpContext;
                if (context?.Request.Headers is null)
                {
                    return null;
                }

                var authHeader = context.Request.Headers["Authorization"].ToString();
                if (string.IsNullOrEmpty(authHeader))
                {
                    return null;
                }

                const string bearerPrefix = "Bearer ";
                if (!authHeader.StartsWith(bearerPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Everything after "Bearer " is returned as is, so surrounding whitespace in the
                // header stays in the token.
                return authHeader.Substring(bearerPrefix.Length);
            }
            catch (Exception ex)
            {
                // Failing to reach the request context is not an error for this client; the call
                // simply goes out without the forwarded token.
                ClientDiagnosticsLogger.LogException(
                    ex,
                    methodName: "GetBearerTokenFromHttpContext",
                    additionalContext: "HttpContext not available - this is normal for non-ASP.NET Core scenarios");
                return null;
            }
        }

        protected async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, object? body = null, CancellationToken cancellationToken = default, string? bearerToken = null)
        {
            var request = new HttpRequestMessage(method, route);

            try
            {
                // Auto-detect bearer token from HttpContext if not provided
                if (string.IsNullOrWhiteSpace(bearerToken))
                {
                    // An explicit token always wins; only a missing or blank one is replaced by
                    // the token of the incoming ASP.NET Core request, if any.
                    bearerToken = GetBearerTokenFromHttpContext();
                }

                if (!string.IsNullOrWhiteSpace(bearerToken))
                {
                    // A per-request Authorization header takes precedence over the client's
                    // default header set in CreateHttpClient.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                }

                if (body is not null)
                {
                    request.Content = JsonContent.Create(body, options: _jsonOptions);
                }

                // An incoming request's correlation id is reused so one id follows the call across
                // services; outside a request a fresh 32-digit hex id without dashes is made.
                var correlationId = GetCorrelationIdFromHttpContext() ?? Guid.NewGuid().ToString("N");
                request.Headers.TryAddWithoutValidation(AuthenticatorApi.CorrelationIdHeader, correlationId);

                // A relative route is resolved against the base address only for logging; the
                // request itself still carries the relative route.
                var absoluteUrl = _httpClient.BaseAddress is not null && !Uri.IsWellFormedUriString(route, UriKind.Absolute)
                    ? new Uri(_httpClient.BaseAddress, route).ToString()
                    : route;

                // The call's method, redacted URL and correlation id travel with the request,
                // so handlers in the pipeline can read them.
                var info = new CallInfo(
                    method.Method,
                    SensitiveDataRedactor.RedactUrl(absoluteUrl),
                    correlationId);
                // The call info is stored on the request options so CallInfo.From(response) can
                // find it again later through the response's request message.
                request.Options.Set(CallInfo.Key, info);

                var stopwatch = Stopwatch.StartNew();
                try
                {
                    ClientDiagnosticsLogger.LogRequest(request);
                    var response = await _httpClient.SendAsync(request, cancellationToken);
                    // The duration is taken before the contract check and body read, so it covers
                    // only the network round trip.
                    info.Duration = stopwatch.Elapsed;
                    CheckServerContract(response, info);

                    // Binary bodies are summarised rather than read as text, so the log gets media
                    // type and length instead of undecodable bytes; an unknown length shows as
                    // "?".
                    var responseBody = response.Content is null
                        ? null
                        : IsBinaryContent(response.Content)
                            ? $"<binary {response.Content.Headers.ContentType?.MediaType}, {response.Content.Headers.ContentLength?.ToString() ?? "?"} bytes>"
                            : await response.Content.ReadAsStringAsync(cancellationToken);

                    await ClientDiagnosticsLogger.LogResponseAsync(response, responseBody);

                    if (!response.IsSuccessStatusCode)
                    {
                        ClientDiagnosticsLogger.LogFailedResponse(response, responseBody);
                    }

                    // The response is handed back undisposed and its body has already been
                    // buffered by the read above, so the Read* helpers can read it again.
                    return response;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // Transport failure: DNS/connect failure, TLS/certificate error or timeout.
                    // Logged with the measured duration, then rethrown.
                    info.Duration = stopwatch.Elapsed;
                    ClientDiagnosticsLogger.LogTransportFailure(
                        info,
                        ex,
                        ex is TaskCanceledException ? _httpClient.Timeout : null);
                    throw;
                }
            }
            finally
            {
                // The request and its content are disposed once the call is done.
                request.Dispose();
            }
        }

        private static bool IsBinaryContent(HttpContent content)
        {
            var mediaType = content.Headers.ContentType?.MediaType;
            return mediaType != null && (
                mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
                mediaType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ||
                mediaType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ||
                mediaType.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase) ||
                mediaType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase));
        }

        // ==================== API-version negotiation (api level 4) ====================

        /// <summary>
        /// Reads the api-level / version headers the service stamps on every response and
        /// records them on the <see cref="CallInfo"/>. A missing or too-low api level is
        /// reported as a warning, once per server.
        /// </summary>
        private static void CheckServerContract(HttpResponseMessage response, CallInfo info)
        {
            // Only the first value of each header is kept; a missing header leaves the field null.
            info.ServerVersion = response.Headers.TryGetValues(AuthenticatorApi.ServerVersionHeader, out var version)
                ? version.FirstOrDefault() : null;
            info.ServerApiLevel = response.Headers.TryGetValues(AuthenticatorApi.ApiLevelHeader, out var level)
                ? level.FirstOrDefault() : null;

            // The warning key is the scheme, host and port, so each server is warned about at most
            // once however many routes are called.
            var serverName = response.RequestMessage?.RequestUri?.GetLeftPart(UriPartial.Authority)
                ?? "unknown server";

            // A missing api-level header means the server predates the header, so the call still
            // goes on but a warning is logged.
            if (info.ServerApiLevel is null)
            {
                ClientDiagnosticsLogger.WarnOnce("contract:" + serverName,
                    $"PELVAVIOAuthenticator at {serverName} did not send {AuthenticatorApi.ApiLevelHeader}: it is older than this client " +
                    $"(client {AuthenticatorApi.ClientVersion} needs api level {AuthenticatorApi.RequiredApiLevel}). " +
                    "Some endpoints may be missing (404). Update and rebuild PELVAVIOAuthenticator.");
                return;
            }

            // A level that does not parse as an integer is recorded but not warned about; only a
            // parsed level below 4 is.
            if (int.TryParse(info.ServerApiLevel, out var serverLevel) && serverLevel < AuthenticatorApi.RequiredApiLevel)
            {
                ClientDiagnosticsLogger.WarnOnce("contract:" + serverName,
                    $"PELVAVIOAuthenticator at {serverName} is api level {serverLevel} (version {info.ServerVersion ?? "?"}) but client " +
                    $"{AuthenticatorApi.ClientVersion} needs api level {AuthenticatorApi.RequiredApiLevel}. " +
                    "Update and rebuild PELVAVIOAuthenticator.");
            }
        }

        private static string? GetCorrelationIdFromHttpContext()
        {
            // Note: Microsoft.AspNetCore.Http.HttpContext access is environment-specific.
            // This implementation supports it in projects where the caller is executing in an ASP.NET Core request.

            var accessor = new Microsoft.AspNetCore.Http.HttpContextAccessor();
            var context = accessor.HttpContext;
            if (context == null) return null;

            var headerValue = context.Request.Headers[AuthenticatorApi.CorrelationIdHeader].ToString();
            // Without an incoming X-Correlation-Id header, the request's TraceIdentifier is used,
            // so the outgoing id still ties back to the incoming request.
            return string.IsNullOrWhiteSpace(headerValue) ? context.TraceIdentifier : headerValue;
        }

        protected static async Task ThrowIfFailedAsync(HttpResponseMessage response, CancellationToken cancellationToken = default)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            var body = response.Content is null ? null : await response.Content.ReadAsStringAsync(cancellationToken);
            throw AuthenticatorClientException.FromResponse(response, body, "the server answered with an error status");
        }

        /// <summary>
        /// Reads the response body and parses it into a <see cref="JsonElement"/>.
        ///
        ///   • no body, or a body of pure whitespace, on a success status → <c>null</c>
        ///     (the endpoint declared no payload);
        ///   • an empty body on an error status, or a body that is not valid JSON → throws a
        ///     typed <see cref="AuthenticatorClientException"/> carrying the response, raw body
        ///     and, where there is one, the parser error.
        /// </summary>
        protected async Task<JsonElement?> ReadRootAsync(HttpResponseMessage response, CancellationToken cancellationToken = default)
        {
            // A response with no content object is treated like an empty success, even on an error
            // status.
            if (response.Content is null)
            {
                return null;
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // Whitespace-only bodies count as empty, so a success answering only a newline reads
            // as no payload.
            if (string.IsNullOrWhiteSpace(content))
            {
                if (response.IsSuccessStatusCode)
                {
                    return null;
                }

                // An error status with no body at all is itself a contract breach worth
                // reporting: the framework / proxy answered the wrong status, or the
                // service failed before it could serialise its error.
                throw AuthenticatorClientException.FromResponse(
                    response, content, "the response body is empty");
            }

            try
            {
                using var doc = JsonDocument.Parse(content);
                // The root is cloned because the document is disposed on leaving this block and an
                // uncloned element would then be unusable.
                return doc.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                var exception = AuthenticatorClientException.FromResponse(
                    response, content,
                    "the response body is not valid JSON (" + ex.Message + ")",
                    ex);

                // A 2xx with a non-JSON body is logged here; non-JSON bodies on an error
                // status are already reported on the failed-response path.
                if (response.IsSuccessStatusCode)
                {
                    ClientDiagnosticsLogger.LogClientException(exception, response);
                }

                // The typed exception is thrown instead of the JsonException, so callers catching
                // JsonException do not see parse failures of the whole body.
                throw exception;
            }
        }

        /// <summary>
        /// Read an endpoint that answers with a <see cref="ResponseDetailDTO"/>.
        /// No body yields an "OK" answer on success and an error answer naming the status
        /// otherwise; an error status answered with an undecodable body reports that failure.
        /// </summary>
        protected async Task<ResponseDetailDTO?> ReadResponseDetailAsync(HttpResponseMessage response, CancellationToken cancellationToken = default, string? envelope = null)
        {
            string? jsonText = null;
            try
            {
                var json = await ReadRootAsync(response, cancellationToken);
                if (json is null)
                {
                    // A success with no body is read as a plain "OK" answer so callers always get
                    // a detail object.
                    if (response.IsSuccessStatusCode)
                    {
                        return new ResponseDetailDTO("OK");
                    }

                    return new ResponseDetailDTO(
                        $"PELVAVIOAuthenticator returned HTTP {(int)response.StatusCode} {response.ReasonPhrase} with no body.",
                        isErr: true);
                }

                // Unwrapping only descends when the envelope property is present; otherwise the
                // root itself is deserialised.
                var element = Unwrap(json.Value, envelope);
                jsonText = element.GetRawText();
                DetectShapeDrift(element, typeof(ResponseDetailDTO), response, nameof(ReadResponseDetailAsync));

                var answer = JsonSerializer.Deserialize<ResponseDetailDTO>(element, _jsonOptions);

                if (answer is not null && ClientDiagnosticsLogger.IsEnabled)
                {
                    ClientDiagnosticsLogger.LogSuccess(
                        methodName: nameof(ReadResponseDetailAsync),
                        message: "Successfully deserialized to ResponseDetailDTO");
                }

                return answer;
            }
            catch (AuthenticatorClientException ex) when (!response.IsSuccessStatusCode)
            {
                // Error status with a body we could not decode (non-JSON page, proxy error):
                // the status and reason say what the service actually answered.
                return FailureDetail(ex);
            }
            catch (JsonException ex)
            {
                ClientDiagnosticsLogger.LogDeserializationError<ResponseDetailDTO>(ex, jsonText, nameof(ReadResponseDetailAsync) + " (" + CallInfo.From(response).Url + ")");
                throw;
            }
            catch (Exception ex)
            {
                ClientDiagnosticsLogger.LogException(ex, nameof(ReadResponseDetailAsync), "Type: ResponseDetailDTO");
                throw;
            }
        }

        private static ResponseDetailDTO FailureDetail(AuthenticatorClientException ex)
            => new(ex.Message, isErr: true);

        /// <summary>
        /// Read an endpoint that answers with a single JSON object of type <typeparamref name="T"/>.
        /// When an envelope name is given and present, its content is read instead.
        /// </summary>
        protected async Task<T?> ReadBodyAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken = default, string? envelope = null)
        {
            string? jsonText = null;
            try
            {
                var json = await ReadRootAsync(response, cancellationToken);
                if (json is null)
                {
                    // No body yields default, which is null for reference types and the zero value
                    // for value types.
                    return default;
                }

                var element = Unwrap(json.Value, envelope);
                jsonText = element.GetRawText();
                DetectShapeDrift(element, typeof(T), response, nameof(ReadBodyAsync));
                var result = JsonSerializer.Deserialize<T>(element, _jsonOptions);

                if (result is not null && ClientDiagnosticsLogger.IsEnabled)
                {
                    ClientDiagnosticsLogger.LogSuccess(
                        methodName: nameof(ReadBodyAsync),
                        message: "Successfully deserialized to " + typeof(T).Name);
                }

                return result;
            }
            catch (JsonException ex)
            {
                ClientDiagnosticsLogger.LogDeserializationError<T>(ex, jsonText, nameof(ReadBodyAsync) + " (" + CallInfo.From(response).Url + ")");
                throw;
            }
            catch (Exception ex)
            {
                ClientDiagnosticsLogger.LogException(ex, nameof(ReadBodyAsync), "Type: " + typeof(T).Name);
                throw;
            }
        }

        /// <summary>Read an endpoint that answers with a JSON array of <typeparamref name="T"/>.</summary>
        protected async Task<List<T>> ReadCollectionAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken = default, string? envelope = "data")
        {
            string? jsonText = null;
            try
            {
                var json = await ReadRootAsync(response, cancellationToken);
                if (json is null)
                {
                    return new List<T>();
                }

                var element = json.Value;

                // The envelope is used only when it holds an array; an envelope holding an object
                // is ignored and the whole root is read.
                if (element.ValueKind == JsonValueKind.Object
                    && TryGetPropertyIgnoreCase(element, envelope!, out var enveloped)
                    && enveloped.ValueKind == JsonValueKind.Array)
                {
                    element = enveloped;
                }

                jsonText = element.GetRawText();

                if (element.ValueKind != JsonValueKind.Array)
                {
                    // A JSON null, or no envelope match with a null root, reads as an empty list
                    // rather than a failure.
                    if (element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined)
                    {
                        return new List<T>();
                    }

                    // Not a collection but the service answered with an object: wrap it so a
                    // caller that declared a list still receives the single item.
                    var single = JsonSerializer.Deserialize<T>(element, _jsonOptions);
                    // Example: a root of {"id":1} with no "data" array becomes a one-item list.
                    return single is null ? new List<T>() : new List<T>(1) { single };
                }

                // Drift is checked on the first element only, and only if it is an object; an
                // empty array yields a default element and is skipped.
                var firstItem = element.EnumerateArray().FirstOrDefault();
                if (firstItem.ValueKind == JsonValueKind.Object)
                {
                    DetectShapeDrift(firstItem, typeof(T), response, nameof(ReadCollectionAsync));
                }

                // A JSON null array cannot reach here, but the fallback keeps the return value
                // non-null in every case.
                var result = JsonSerializer.Deserialize<List<T>>(element, _jsonOptions) ?? new List<T>();

                if (ClientDiagnosticsLogger.IsEnabled)
                {
                    ClientDiagnosticsLogger.LogSuccess(
                        methodName: nameof(ReadCollectionAsync),
                        message: $"Successfully deserialized to List<{typeof(T).Name}> with {result.Count} items");
                }

                return result;
            }
            catch (JsonException ex)
            {
                ClientDiagnosticsLogger.LogDeserializationError<List<T>>(ex, jsonText, nameof(ReadCollectionAsync) + " (" + CallInfo.From(response).Url + ")");
                throw;
            }
            catch (Exception ex)
            {
                ClientDiagnosticsLogger.LogException(ex, nameof(ReadCollectionAsync), "Type: List<" + typeof(T).Name + ">");
                throw;
            }
        }

        /// <summary>Read an endpoint that answers with a two element JSON array.</summary>
        protected async Task<(T1?, T2?)> ReadTupleAsync<T1, T2>(HttpResponseMessage response, CancellationToken cancellationToken = default) where T2 : class
        {
            try
            {
                var json = await ReadRootAsync(response, cancellationToken);
                if (json is null)
                {
                    return (default, default);
                }

                if (json.Value.ValueKind == JsonValueKind.Array)
                {
                    // Missing positions read as default: a one-element array gives (item1, null),
                    // an empty array gives (default, default).
                    var elements = json.Value.EnumerateArray().ToArray();
                    T1? item1;
                    try
                    {
                        item1 = elements.Length > 0 ? elements[0].Deserialize<T1>(_jsonOptions) : default;
                    }
                    catch (JsonException ex)
                    {
                        // Each element logs its own failure with its raw text, which is why the
                        // outer catch lets JsonException pass unlogged.
                        ClientDiagnosticsLogger.LogDeserializationError<T1>(ex, elements.Length > 0 ? elements[0].GetRawText() : null, nameof(ReadTupleAsync) + "<T1>");
                        throw;
                    }

                    T2? item2;
                    try
                    {
                        item2 = elements.Length > 1 ? elements[1].Deserialize<T2>(_jsonOptions) : default;
                    }
                    catch (JsonException ex)
                    {
                        ClientDiagnosticsLogger.LogDeserializationError<T2>(ex, elements.Length > 1 ? elements[1].GetRawText() : null, nameof(ReadTupleAsync) + "<T2>");
                        throw;
                    }

                    if (ClientDiagnosticsLogger.IsEnabled)
                    {
                        ClientDiagnosticsLogger.LogSuccess(
                            methodName: nameof(ReadTupleAsync),
                            message: "Successfully deserialized tuple " + typeof(T1).Name + ", " + typeof(T2).Name);
                    }

                    return (item1, item2);
                }

                // Not even an array: the tuple contract was violated outright (e.g. the
                // service answered with a single object). Surface it as a warning.
                var info = CallInfo.From(response);
                ClientDiagnosticsLogger.WarnOnce(
                    "tuple-shape:" + info.Url,
                    $"Response shape drift on {info.Method} {info.Url}: expected a 2-element JSON array " +
                    $"[{typeof(T1).Name}, {typeof(T2).Name}] but got {json.Value.ValueKind}. The client returns (null, null).");
                return (default, default);
            }
            catch (Exception ex) when (ex is not JsonException)
            {
                ClientDiagnosticsLogger.LogException(ex, nameof(ReadTupleAsync), $"Type: ({typeof(T1).Name}, {typeof(T2).Name})");
                throw;
            }
        }

        protected static Result ToResult(HttpResponseMessage response, string? errorMessage = null)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The error code is the numeric status as text, for example "404"; the message
                // falls back to the reason phrase, then to "Request failed".
                return Result.Failure(Error.Problem(((int)response.StatusCode).ToString(), errorMessage ?? response.ReasonPhrase ?? "Request failed"));
            }
            return Result.Success();
        }

        protected static Result<T> ToResult<T>(T value, HttpResponseMessage response, string? errorMessage = null)
        {
            if (!response.IsSuccessStatusCode)
            {
                // On failure the value is dropped; a success wraps it even when it is null or
                // default.
                return Result.Failure<T>(Error.Problem(((int)response.StatusCode).ToString(), errorMessage ?? response.ReasonPhrase ?? "Request failed"));
            }
            return Result.Success(value);
        }

        /// <summary>
        /// Read an endpoint that answers with a Boolean. Besides raw <c>true</c>/<c>false</c>
        /// this also accepts a <c>{ "msg": "..." }</c> answer (property name case insensitive),
        /// which reads successful when the status is a success and the message ends with <c>OK</c>.
        ///
        /// Any other shape falls back to the HTTP status, with a warning on a success status.
        /// An unreadable body on an error status reads <c>false</c>.
        /// </summary>
        protected async Task<bool> ReadBoolAsync(HttpResponseMessage response, CancellationToken cancellationToken = default)
        {
            try
            {
                var json = await ReadRootAsync(response, cancellationToken);
                if (json is null)
                {
                    // No body means the status alone decides, so 204 reads true and 500 reads
                    // false.
                    return response.IsSuccessStatusCode;
                }

                var element = json.Value;
                if (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False)
                {
                    return element.GetBoolean();
                }

                if (element.ValueKind == JsonValueKind.Object
                    && TryGetPropertyIgnoreCase(element, "msg", out var msg)
                    && msg.ValueKind == JsonValueKind.String)
                {
                    var message = msg.GetString();
                    // A blank msg falls through to the status fallback, with the shape warning on
                    // a success.
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        // A message ending in OK on a success status reads successful
                        return response.IsSuccessStatusCode
                            && message.EndsWith("OK", StringComparison.OrdinalIgnoreCase);
                    }
                }

                if (response.IsSuccessStatusCode)
                {
                    var info = CallInfo.From(response);
                    // Warned once per URL, so repeated calls to a drifting endpoint do not flood
                    // the log.
                    ClientDiagnosticsLogger.WarnOnce(
                        "bool-shape:" + info.Url,
                        $"Response shape drift on {info.Method} {info.Url}: expected true/false or a msg object " +
                        $"but got {element.ValueKind}. Falling back to the HTTP status (success).");
                }

                return response.IsSuccessStatusCode;
            }
            catch (AuthenticatorClientException) when (!response.IsSuccessStatusCode)
            {
                // An error status is the contract for a failed bool endpoint: the status
                // code decides.
                return false;
            }
            catch (Exception ex)
            {
                ClientDiagnosticsLogger.LogException(ex, nameof(ReadBoolAsync), "Type: bool");
                throw;
            }
        }

        /// <summary>Read an endpoint that answers with a string: raw text or a single JSON string.</summary>
        protected async Task<string?> ReadStringAsync(HttpResponseMessage response, CancellationToken cancellationToken = default)
        {
            // With no Content-Type the body goes through the JSON path, so plain text without a
            // media type fails there as not valid JSON.
            var mediaType = response.Content?.Headers.ContentType?.MediaType;

            // A successful answer that is not JSON is the plain text payload itself.
            if (response.IsSuccessStatusCode
                && response.Content is not null
                && mediaType is not null
                && !mediaType.Contains("json", StringComparison.OrdinalIgnoreCase))
            {
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                // An empty plain-text answer reads as null, not an empty string.
                return string.IsNullOrEmpty(raw) ? null : raw;
            }

            var json = await ReadRootAsync(response, cancellationToken);
            if (json is null)
            {
                return null;
            }

            var element = json.Value;
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Null => null,
                _ => element.ToString()
            };
        }

        /// <summary>
        /// If the element is an object holding the named envelope property, descend into it.
        /// Anything else is left untouched.
        /// </summary>
        private static JsonElement Unwrap(JsonElement element, string? envelope)
        {
            if (envelope is not null
                && element.ValueKind == JsonValueKind.Object
                && TryGetPropertyIgnoreCase(element, envelope, out var data))
            {
                return data;
            }

            return element;
        }

        private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
        {
            // The first case-insensitive match wins when a body has several properties differing
            // only in case.
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Soft detection of a service shape change: fields in a response that the target
        /// type does not know are reported, so a changed service shows up in the log instead
        /// of as silently missing values. Only active when diagnostics are enabled.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, HashSet<string>> _knownFields = new();

        private static void DetectShapeDrift(JsonElement element, Type targetType, HttpResponseMessage response, string methodName)
        {
            // The reflection and enumeration are skipped entirely unless diagnostics are on, so
            // drift costs nothing otherwise.
            if (!ClientDiagnosticsLogger.IsEnabled || element.ValueKind != JsonValueKind.Object) return;

            // Known names per type are computed once and cached; JsonPropertyName overrides the
            // CLR name, and the comparison ignores case as the serializer options do.
            var known = _knownFields.GetOrAdd(targetType, t => new HashSet<string>(
                t.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                 .Select(p => p.GetCustomAttributes(typeof(JsonPropertyNameAttribute), true)
                                 .OfType<JsonPropertyNameAttribute>().FirstOrDefault()?.Name ?? p.Name),
                StringComparer.OrdinalIgnoreCase));

            // A type with no public instance properties would flag every field as unknown, so the
            // check is skipped.
            if (known.Count == 0) return; // interfaces / object-only shapes: nothing to compare against

            var unknown = element.EnumerateObject().Select(p => p.Name).Where(n => !known.Contains(n)).ToList();
            if (unknown.Count > 0)
            {
                ClientDiagnosticsLogger.LogShapeDrift(methodName, targetType, unknown, response);
            }
        }

        protected string WithExternalKey(string route)
            => string.IsNullOrWhiteSpace(_externalKey)
                ? route
                : route + (route.Contains('?') ? "&key=" : "?key=") + Uri.EscapeDataString(_externalKey);
    }
}
