/*
 * Checks the client's diagnostics: how registration picks a base URL and fills the auth, source
 * and correlation headers, what a failed call's exception carries and says, the warnings about a
 * server's api level, and the redactor that masks sensitive names, bodies and query values. Each
 * test builds a fresh provider or client through Harness and queues replies on its fake handler.
 * It then inspects the thrown exception, the requests the fake recorded, or the lines in the
 * shared LogSink.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using MiriMex.Authenticator.Client.Diagnostics;
using MiriMex.Authenticator.Client.Exceptions;
using static MiriMex.Authenticator.Client.Tests.Harness;

namespace MiriMex.Authenticator.Client.Tests;

public class DiagnosticsTests
{
    /// <summary>
    /// Queues one empty JSON array so GetAllBanks succeeds, then returns the single request the
    /// fake recorded, so callers can check the host and headers that this registration produced.
    /// </summary>
    private static async Task<Sent> FirstCall(string? baseUrl, Dictionary<string, string?> settings, string? bearerToken = null, string? sourceApp = null)
    {
        var (provider, fake) = Build(baseUrl, settings, bearerToken, sourceApp: sourceApp);
        fake.Reply("[]");
        await provider.GetRequiredService<IBankService>().GetAllBanks();
        return fake.Sent[0];
    }

    [Fact]
    public async Task AddDependency_finds_the_base_url_sends_token_and_source_and_resolves_every_client()
    {
        // Both keys are set so precedence shows: the argument beats TNTAUTHENTICATOR_BASE_URL,
        // which beats the app setting.
        var both = new Dictionary<string, string?> { ["TNTAUTHENTICATOR_BASE_URL"] = "http://env.test/", ["AppSettings:PELVAVIOAuthenticatorBaseUrl"] = "http://app.test/" };
        var appSettingOnly = new Dictionary<string, string?> { ["AppSettings:PELVAVIOAuthenticatorBaseUrl"] = "http://app.test/" };

        Assert.Equal("arg.test", (await FirstCall("http://arg.test/", both)).Uri.Host);
        // A null argument falls through to the environment-style key; next, a whitespace-only
        // argument counts as absent, so with only the app setting present the host comes from it.
        Assert.Equal("env.test", (await FirstCall(null, both)).Uri.Host);
        Assert.Equal("app.test", (await FirstCall(" ", appSettingOnly)).Uri.Host);
        // With no argument and no settings, building is expected to throw an ArgumentException or
        // a subclass, before any call is made.
        Assert.ThrowsAny<ArgumentException>(() => Build(null, new()));

        // The source app is given with surrounding spaces, and the header is expected trimmed to
        // Caller.
        var headers = (await FirstCall("http://arg.test/", both, "token-1", " Caller ")).Headers;
        Assert.Equal("Bearer token-1", headers["Authorization"]);
        Assert.Equal("Caller", headers["X-PELVAVIO-Source"]);
        // No correlation id is supplied, so the client is expected to make one of 32 lowercase hex
        // characters, the shape of a Guid written without hyphens.
        Assert.Matches("^[0-9a-f]{32}$", headers["X-Correlation-Id"]);

        var (provider, _) = Build();
        foreach (var client in new[] { typeof(IAuthenticationService), typeof(IUserService), typeof(IPersonService), typeof(IUnitService),
                     typeof(IReportService), typeof(IAddressService), typeof(IPaperService), typeof(ICompanyService), typeof(IBankAccountService),
                     typeof(IBankService), typeof(IThirdPartyService), typeof(ITaxModuleService), typeof(ILandService) })
        {
            Assert.IsAssignableFrom(client, provider.GetRequiredService(client));
        }
    }

    [Fact]
    public async Task A_failed_call_throws_with_status_cause_method_and_url_and_a_request_forwards_its_token()
    {
        var (banks, fake) = Make<IBankService>();
        // The 401 with a JSON body serves the failing call; the empty array serves the later call
        // made under an ambient HttpContext.
        fake.Reply(HttpStatusCode.Unauthorized, """{"message":"expired"}""").Reply("[]");

        var error = await Assert.ThrowsAsync<AuthenticatorClientException>(() => banks.GetAllBanks());
        // The exception must carry the status, verb, full URL and raw body unchanged; comparing
        // them as one tuple shows all four in a single failure.
        Assert.Equal((HttpStatusCode.Unauthorized, "GET", "http://auth.test/api/Bank/GetAllBanks", """{"message":"expired"}"""),
            (error.StatusCode, error.Method, error.Url, error.ResponseBody));
        Assert.Contains("HTTP 401 Unauthorized", error.Message);

        // HttpContextAccessor keeps its context in static async-local state, so setting it through
        // a new instance makes this request the ambient one that the client's accessor sees.
        var context = new DefaultHttpContext();
        context.Request.Headers.Authorization = "Bearer incoming";
        context.Request.Headers["X-Correlation-Id"] = "correlation-1";
        new HttpContextAccessor().HttpContext = context;
        try
        {
            await banks.GetAllBanks();
        }
        finally
        {
            // Clearing in finally keeps the context from leaking into later code on the same async
            // flow if the call throws.
            new HttpContextAccessor().HttpContext = null;
        }

        // The second request must reuse the incoming Authorization and X-Correlation-Id values
        // instead of generating its own.
        Assert.Equal("Bearer incoming", fake.Sent[1].Headers["Authorization"]);
        Assert.Equal("correlation-1", fake.Sent[1].Headers["X-Correlation-Id"]);
    }

    [Theory]
    [InlineData(401, "the bearer token was missing or rejected")]
    [InlineData(403, "the logged-in user lacks the permission")]
    [InlineData(404, "the endpoint does not exist")]
    [InlineData(503, "PELVAVIOAuthenticator hit a server error")]
    [InlineData(400, null)]
    public async Task The_exception_names_the_likely_cause_of_its_status(int status, string? cause)
    {
        var (banks, fake) = Make<IBankService>();
        // Every case gets the same {} body and the default api level 4 header, so only the status
        // decides which cause text appears.
        fake.Reply((HttpStatusCode)status, "{}");

        var error = await Assert.ThrowsAsync<AuthenticatorClientException>(() => banks.GetAllBanks());

        // A 400 gets no cause line at all. The other statuses must name theirs after Likely
        // cause:, and since the level header was sent, the note about a missing api level must be
        // absent.
        if (cause is null) Assert.DoesNotContain("Likely cause", error.Message);
        else Assert.Contains("Likely cause: " + cause, error.Message);
        Assert.DoesNotContain("sent no api level", error.Message);
    }

    [Fact]
    public async Task A_404_from_a_server_without_api_level_says_it_predates_the_client()
    {
        var (banks, fake) = Make<IBankService>();
        // apiLevel: null leaves the header off the 404, which is what adds the note about a server
        // older than the client.
        fake.Reply(HttpStatusCode.NotFound, "{}", apiLevel: null);

        var error = await Assert.ThrowsAsync<AuthenticatorClientException>(() => banks.GetAllBanks());

        Assert.Contains("The server sent no api level header, so it predates client", error.Message);
    }

    [Fact]
    public async Task A_server_without_api_level_or_below_4_is_warned_about_once()
    {
        // Three hosts each answer two calls, with no level header, level 3 and level 4. Two calls
        // per host show that the warning is written only once.
        foreach (var (server, level) in new[] { ("http://no-level.test/", (string?)null), ("http://level-3.test/", "3"), ("http://level-4.test/", "4") })
        {
            var (banks, fake) = Make<IBankService>(server);
            fake.Reply(OK, "[]", apiLevel: level).Reply(OK, "[]", apiLevel: level);
            await banks.GetAllBanks();
            await banks.GetAllBanks();
        }

        // LogSink.Lines is static and shared by every test in the run, so these checks match on
        // each host's unique name rather than counting all lines.
        Assert.Single(LogSink.Lines, l => l.StartsWith("Warning") && l.Contains("http://no-level.test did not send X-PELVAVIOAuthenticator-Api-Level"));
        Assert.Single(LogSink.Lines, l => l.StartsWith("Warning") && l.Contains("http://level-3.test is api level 3"));
        Assert.DoesNotContain(LogSink.Lines, l => l.Contains("level-4.test"));
    }

    /// <summary>
    /// Matching ignores case and the - or _ separators and also catches names ending in a sensitive
    /// word, like dbPassword or clientSecret, while userName and tokenType stay visible.
    /// </summary>
    [Theory]
    [InlineData("password", true)]
    [InlineData("Api-Key", true)]
    [InlineData("API_KEY", true)]
    [InlineData("refresh_token", true)]
    [InlineData("dbPassword", true)]
    [InlineData("clientSecret", true)]
    [InlineData("Iban", true)]
    [InlineData("userName", false)]
    [InlineData("tokenType", false)]
    public void IsSensitive_ignores_case_and_separators_and_takes_the_suffixes(string name, bool sensitive)
    {
        Assert.Equal(sensitive, SensitiveDataRedactor.IsSensitive(name));
    }

    /// <summary>
    /// Masking follows the JSON structure: values under sensitive names become *** inside nested
    /// objects and array items, and the null under cnp stays null. The object under token is walked
    /// into, so only jwt inside it is masked. A non-JSON body such as password=pw comes back as is.
    /// Truncation runs after masking: {"secret":"***"} is cut to its first 14 characters,
    /// {"secret":"***, and then the marker is added. A blank body reads as &lt;empty&gt;.
    /// </summary>
    [Theory]
    [InlineData("""{"userName":"ana","password":"pw","user":{"pin":"1234","items":[{"iban":"RO49"},{"cnp":null}]}}""", 1000,
        """{"userName":"ana","password":"***","user":{"pin":"***","items":[{"iban":"***"},{"cnp":null}]}}""")]
    [InlineData("""{"token":{"jwt":"abc","kind":"bearer"}}""", 1000, """{"token":{"jwt":"***","kind":"bearer"}}""")]
    [InlineData("password=pw", 1000, "password=pw")]
    [InlineData("""{"secret":"0123456789abcdef"}""", 14, """{"secret":"*** [... truncated ...]""")]
    [InlineData("  ", 1000, "<empty>")]
    public void RedactBody_masks_sensitive_values_at_any_depth_before_truncating(string body, int maxLength, string expected)
    {
        Assert.Equal(expected, SensitiveDataRedactor.RedactBody(body, maxLength));
    }

    /// <summary>
    /// Only query values are masked, by whole parameter name in any case. key, Code, TOKEN and
    /// access_token are hidden, while monkey stays even though it contains key. The path, the other
    /// parameters and the #fragment are kept, and a null URL reads as unknown URL.
    /// </summary>
    [Theory]
    [InlineData("http://a.test/api/Unit/get-unique/x?key=secret&variant=Dark", "http://a.test/api/Unit/get-unique/x?key=***&variant=Dark")]
    [InlineData("http://a.test/cb?state=1&Code=abc#top", "http://a.test/cb?state=1&Code=***#top")]
    [InlineData("http://a.test/x?TOKEN=t&access_token=u&monkey=v", "http://a.test/x?TOKEN=***&access_token=***&monkey=v")]
    [InlineData(null, "unknown URL")]
    public void RedactUrl_masks_the_key_token_and_code_query_values(string? url, string expected)
    {
        Assert.Equal(expected, SensitiveDataRedactor.RedactUrl(url));
    }
}
