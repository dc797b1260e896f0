/*
 * Registers one named HttpClient and a set of transient API service clients built on it. The base
 * URL comes from the argument or from configuration and must not be blank, or registration throws.
 * The bearer token and a source-application header are applied to the client's default headers
 * whenever the factory creates the client. Each service resolve goes through Create, which sets up
 * diagnostics logging, takes the named client from IHttpClientFactory and passes it to the service
 * constructor with apiPrefix and externalKey.
 */
using System.Net.Http.Headers;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MiriMex.Authenticator.Client.Diagnostics;
using MiriMex.Authenticator.Client.Lands;

namespace MiriMex.Authenticator.Client.DependencyInjection;

public static class DI_AuthenticatorClient
{
    /// <summary>
    /// AddHttpClient registers the client under this name and Create fetches it with the same name,
    /// so the client Create receives is the one set up by ConfigureClient.
    /// </summary>
    private const string ClientName = "MelviLinClient";

    /// <summary>
    /// A baseUrl passed as an argument wins; otherwise TNTAUTHENTICATOR_BASE_URL is tried, then
    /// AppSettings:PELVAVIOAuthenticatorBaseUrl.
    /// </summary>
    public static void AddDependency(
        this IServiceCollection services,
        IConfiguration configuration,
        string? baseUrl = null,
        string? bearerToken = null,
        string? externalKey = null,
        string apiPrefix = "api",
        string? sourceApp = null)
    {
        // A whitespace-only argument counts as missing: baseUrl " " with TNTAUTHENTICATOR_BASE_URL
        // unset or blank falls through to the AppSettings value.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            var settings = configuration.GetSection("AppSettings");
            baseUrl = !string.IsNullOrWhiteSpace(configuration["TNTAUTHENTICATOR_BASE_URL"])
                ? configuration["TNTAUTHENTICATOR_BASE_URL"]
                : settings["PELVAVIOAuthenticatorBaseUrl"];
        }

        // Fails at registration rather than on the first request: ArgumentNullException when no
        // source gave a value, ArgumentException when the value is empty or whitespace.
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);

        // The delegate runs each time the factory creates this client, so ResolveSourceApp is
        // called again every time, while baseUrl and bearerToken are the values captured here.
        services.AddHttpClient(ClientName, client => ConfigureClient(client, baseUrl, bearerToken, ResolveSourceApp(sourceApp)));

        // Transient: every resolve builds a new service around a client freshly created by the
        // factory, and every service gets the same apiPrefix and externalKey from this call.
        services.AddTransient<IAuthenticationService>(sp => Create(sp, h => new AuthenticationService(h, apiPrefix, externalKey)));
        services.AddTransient<IUserService>(sp => Create(sp, h => new UserService(h, apiPrefix, externalKey)));
        services.AddTransient<IPersonService>(sp => Create(sp, h => new PersonService(h, apiPrefix, externalKey)));
        services.AddTransient<IUnitService>(sp => Create(sp, h => new UnitService(h, apiPrefix, externalKey)));
        services.AddTransient<IReportService>(sp => Create(sp, h => new ReportService(h, apiPrefix, externalKey)));
        services.AddTransient<IAddressService>(sp => Create(sp, h => new AddressService(h, apiPrefix, externalKey)));
        services.AddTransient<IPaperService>(sp => Create(sp, h => new PaperService(h, apiPrefix, externalKey)));
        services.AddTransient<ICompanyService>(sp => Create(sp, h => new CompanyService(h, apiPrefix, externalKey)));
        services.AddTransient<IBankAccountService>(sp => Create(sp, h => new BankAccountService(h, apiPrefix, externalKey)));
        services.AddTransient<IBankService>(sp => Create(sp, h => new BankService(h, apiPrefix, externalKey)));
        services.AddTransient<IThirdPartyService>(sp => Create(sp, h => new ThirdPartyService(h, apiPrefix, externalKey)));
        services.AddTransient<ITaxModuleService>(sp => Create(sp, h => new TaxModuleService(h, apiPrefix, externalKey)));
        services.AddTransient<ILandService>(sp => Create(sp, h => new LandService(h, apiPrefix, externalKey)));
    }

    /// <summary>
    /// Common construction path for every registered service: logging setup, then the named client,
    /// then the caller's constructor delegate.
    /// </summary>
    private static T Create<T>(IServiceProvider sp, Func<HttpClient, T> factory)
    {
        // Runs on every service resolve; GetService yields null when no ILoggerFactory is
        // registered, and Configure receives that null.
        ClientDiagnosticsLogger.Configure(sp.GetService<ILoggerFactory>());
        var httpClientFactory = sp.GetRequiredService<IHttpClientFactory>();
        var client = httpClientFactory.CreateClient(ClientName);
        return factory(client);
    }

    /// <summary>
    /// A non-blank sourceApp wins and is trimmed (" billing " becomes "billing"); otherwise the
    /// entry assembly's simple name is used, or null when GetEntryAssembly returns null.
    /// </summary>
    private static string? ResolveSourceApp(string? sourceApp)
    {
        if (!string.IsNullOrWhiteSpace(sourceApp))
        {
            return sourceApp.Trim();
        }

        return Assembly.GetEntryAssembly()?.GetName().Name;
    }

    private static void ConfigureClient(HttpClient client, string baseUrl, string? bearerToken, string? sourceApp)
    {
        // new Uri throws UriFormatException here, at client creation, when baseUrl is not an
        // absolute URI; the earlier blank check does not test the format.
        client.BaseAddress = new Uri(baseUrl, UriKind.Absolute);

        // Identifies the calling service
        if (!string.IsNullOrWhiteSpace(sourceApp))
        {
            // TryAddWithoutValidation skips header-value validation and returns false instead of
            // throwing if the header cannot be added.
            client.DefaultRequestHeaders.TryAddWithoutValidation(AuthenticatorApi.SourceHeader, sourceApp);
        }

        // With no token, requests carry no default Authorization header.
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", bearerToken);
        }
    }
}
