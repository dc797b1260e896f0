/*
 * Registers the client through AddDependency as a caller would, then swaps every HttpClient's
 * primary handler for one FakeHandler that records requests and replays queued responses. It also
 * captures log output under the client's category in a static queue. Tests call Build or Make,
 * queue one reply per expected call with Reply, call a service, and then read Sent, Calls or
 * LogSink.Lines.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using MiriMex.Authenticator.Client.DependencyInjection;

namespace MiriMex.Authenticator.Client.Tests;

/// <summary>One request as the fake handler received it.</summary>
internal sealed record Sent(string Method, Uri Uri, Dictionary<string, string> Headers, string? Body)
{
    /// <summary>
    /// Method plus path and query, without the host, which is the form the call lists are compared
    /// in. The path stays percent-escaped, as in RO49%20AAAA.
    /// </summary>
    public override string ToString() => $"{Method} {Uri.PathAndQuery}";
}

/// <summary>
/// The primary handler of the registered client: records each request and answers with the
/// replies the test queued, in order.
/// </summary>
internal sealed class FakeHandler : HttpMessageHandler
{
    /// <summary>
    /// Replies are used first in, first out. A request that arrives when the queue is empty makes
    /// Dequeue throw InvalidOperationException, so a test must queue exactly as many replies as it
    /// makes calls.
    /// </summary>
    private readonly Queue<HttpResponseMessage> _replies = new();
    public List<Sent> Sent { get; } = new();
    public IEnumerable<string> Calls => Sent.Select(s => s.ToString());

    /// <summary>
    /// A null body leaves the response without content. The api level header is 4 unless the caller
    /// passes another value, or null to leave it off.
    /// </summary>
    public FakeHandler Reply(HttpStatusCode status, string? body = null, string mediaType = "application/json", string? apiLevel = "4")
        => Reply(new HttpResponseMessage(status) { Content = body is null ? null : new StringContent(body, Encoding.UTF8, mediaType) }, apiLevel);

    public FakeHandler Reply(string body) => Reply(HttpStatusCode.OK, body);

    public FakeHandler Reply(HttpResponseMessage response, string? apiLevel = "4")
    {
        if (apiLevel is not null) response.Headers.Add(AuthenticatorApi.ApiLevelHeader, apiLevel);
        _replies.Enqueue(response);
        return this;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Several values of one header are joined with a comma and space. Content headers such as
        // Content-Type belong to request.Content and are not captured here.
        var headers = request.Headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value));
        // The body is read here, while the request is still live, so tests can compare the
        // serialized JSON afterwards.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Sent.Add(new Sent(request.Method.Method, request.RequestUri!, headers, body));
        var response = _replies.Dequeue();
        // Links the response back to the request that produced it, as a real handler's response
        // would be.
        response.RequestMessage = request;
        return response;
    }
}

/// <summary>Collects what the client logs under its own category, for every test.</summary>
internal sealed class LogSink : ILoggerProvider, ILogger
{
    /// <summary>
    /// Both members are static, so every provider built by any test writes into the same queue for
    /// the whole run; ConcurrentQueue keeps concurrent writers from corrupting it.
    /// </summary>
    public static readonly LogSink Instance = new();
    public static readonly ConcurrentQueue<string> Lines = new();

    /// <summary>
    /// Only this exact category gets the capturing logger; every other category gets a no-op
    /// logger, so framework logging stays out of Lines.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => categoryName == "MiriMex.Authenticator.Client" ? this : Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
    public void Dispose() { }
}

internal static class Harness
{
    /// <summary>Registers the clients as a caller does, with the fake as the primary handler.</summary>
    public static (ServiceProvider Provider, FakeHandler Fake) Build(
        string? baseUrl = "http://auth.test/", Dictionary<string, string?>? settings = null,
        string? bearerToken = null, string? externalKey = null, string? sourceApp = null)
    {
        var fake = new FakeHandler();
        var services = new ServiceCollection();
        services.AddLogging(b => b.AddProvider(LogSink.Instance));
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? new()).Build();
        services.AddDependency(configuration, baseUrl, bearerToken, externalKey, sourceApp: sourceApp);
        // ConfigureAll applies to every client name, so all clients the registration creates send
        // through the same fake. Because it is registered after AddDependency, this action runs
        // after any the registration added, so the fake is the primary handler that is kept.
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = fake));
        return (services.BuildServiceProvider(), fake);
    }

    /// <summary>
    /// Shortcut for one client and its fake. The base URL can vary per call, which the api level
    /// test uses to get distinct hosts.
    /// </summary>
    public static (T Service, FakeHandler Fake) Make<T>(string baseUrl = "http://auth.test/", string? externalKey = null) where T : notnull
    {
        var (provider, fake) = Build(baseUrl, externalKey: externalKey);
        return (provider.GetRequiredService<T>(), fake);
    }

    /// <summary>
    /// Lets tests that use static Harness write OK instead of HttpStatusCode.OK.
    /// </summary>
    public static readonly HttpStatusCode OK = HttpStatusCode.OK;
}
