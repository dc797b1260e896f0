namespace MiriMex.Authenticator.Client;

/// <summary>
/// Constants describing the wire contract between an Authenticator consumer and the
/// Authenticator service.
/// </summary>
public static class AuthenticatorApi
{
    /// <summary>The contract level this client build is written against.</summary>
    public const int RequiredApiLevel = 4;

    /// <summary>Header carrying the API level.</summary>
    public const string ApiLevelHeader = "X-PELVAVIOAuthenticator-Api-Level";

    /// <summary>Header carrying the server version.</summary>
    public const string ServerVersionHeader = "X-PELVAVIOAuthenticator-Version";

    /// <summary>Header carrying the correlation ID.</summary>
    public const string CorrelationIdHeader = "X-Correlation-Id";

    /// <summary>Optional request header identifying the calling product.</summary>
    public const string SourceHeader = "X-PELVAVIO-Source";

    /// <summary>This build's version, stamped automatically from the assembly.</summary>
    public static string ClientVersion { get; } =
        typeof(AuthenticatorApi).Assembly.GetName().Version?.ToString(3) ?? "unknown";
}
