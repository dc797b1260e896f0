/*
 * Wraps PELVAVIOAuthenticator's user account endpoints: login steps, token refresh, sign-up,
 * listing, editing, language, password, PIN login and logout. Each method builds a path under
 * "Users" with the inherited Route helper and sends it through SendAsync with an optional body
 * object. It then converts the response with one inherited reader: a value/detail tuple, a body
 * passed to ToResult, a collection, a ResponseDetailDTO, a string, a bool, or just the success
 * status. Several tuple-returning calls have a sibling whose path ends in "/result" and which
 * returns a Result instead.
 */
using System.Net;
using TalviLix.Models;
using TalviLix.Models.User;
using TalviLix.Models.User.DTOs;
using MelviLin.DTOs.Authentication;
using MelviLin.Models;
using MelviLin.Models.User;
using MelviLin.Results;

namespace MiriMex.Authenticator.Client;

/// <summary>
/// HTTP client for PELVAVIOAuthenticator user accounts.
/// <para>
/// The <c>currentUser</c> parameters are accepted but not sent. Identity travels in the
/// <c>Authorization</c> header - the token this service is constructed with.
/// </para>
/// </summary>
public sealed class UserService : CoreService, IUserService
{
    /// <summary>
    /// The constructors only forward to CoreService. The choice of constructor decides whether the
    /// base class gets a URL and token or a ready HttpClient.
    /// </summary>
    public UserService(string baseUrl, string? bearerToken = null, string? externalKey = null, string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix) { }

    public UserService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey) { }

    /// <summary>
    /// ReadTupleAsync returns both parts of the server reply as one tuple. PreAuthenticateResult
    /// below posts the same model to "preauthenticate/result" instead.
    /// </summary>
    public async Task<(PreAuthenticateResponse? preAuthenticateResponse, ResponseDetailDTO? response)> PreAuthenticate(PreAuthenticateRequest model, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "preauthenticate"), model, cancellationToken);
        return await ReadTupleAsync<PreAuthenticateResponse, ResponseDetailDTO>(response, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Result<PreAuthenticateResponse>> PreAuthenticateResult(PreAuthenticateRequest model, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "preauthenticate/result"), model, cancellationToken);
        // The body is read first, and ToResult then gets both the parsed value and the response.
        // The response is still open because the using declaration disposes it only at method
        // exit. The same read-then-ToResult order repeats in AuthenticateResult, RefreshToken and
        // LoginPinAsyncResult.
        var preAuthenticateResponse = await ReadBodyAsync<PreAuthenticateResponse>(response, cancellationToken);
        return ToResult(preAuthenticateResponse, response);
    }

    public async Task<(AuthenticateResponse? authenticateResponse, ResponseDetailDTO? response)> Authenticate(AuthenticateRequest model, CancellationToken cancellationToken = default)
    {
        // Plain login returns the tuple form. AuthenticateResult below posts the same request to
        // "authenticate/result" and returns a Result.
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "authenticate"), model, cancellationToken);
        return await ReadTupleAsync<AuthenticateResponse, ResponseDetailDTO>(response, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Result<AuthenticateResponse>> AuthenticateResult(AuthenticateRequest model, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "authenticate/result"), model, cancellationToken);
        var authenticateResponse = await ReadBodyAsync<AuthenticateResponse>(response, cancellationToken);
        return ToResult(authenticateResponse, response);
    }

    /// <inheritdoc />
    public async Task<Result<AuthenticateResponse>> RefreshToken(string refreshToken, string ipAddress, string installId, int validJwtMinutes, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(
            HttpMethod.Post,
            Route("Users", "refresh"),
            new RefreshRequest { RefreshToken = refreshToken, InstallId = installId, ValidJwtMinutes = validJwtMinutes },
            cancellationToken);

        var authenticateResponse = await ReadBodyAsync<AuthenticateResponse>(response, cancellationToken);
        return ToResult(authenticateResponse, response);
    }

    public async Task<(AuthenticateResponse? authenticateResponse, ResponseDetailDTO? response)> SignUp(SignUpRequest model, CancellationToken cancellationToken = default)
    {
        // SignUp answers in the same tuple shape as Authenticate, with AuthenticateResponse as the
        // value part.
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "signup"), model, cancellationToken);
        return await ReadTupleAsync<AuthenticateResponse, ResponseDetailDTO>(response, cancellationToken);
    }

    public async Task<IEnumerable<FullUserDTO>?> GetAllUsers(UserDTO currentUser, int unitId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Users", "get-all-users-not-datasource"), null, cancellationToken);
        return await ReadCollectionAsync<FullUserDTO>(response, cancellationToken);
    }

    public async Task<IEnumerable<KeyValue>?> GetUsersSimpledList(int unitId, CancellationToken cancellationToken = default)
    {
        // GetUsersSimpledList and GetUsersFullNameList share one shape, a KeyValue collection, and
        // differ only in the path segment.
        using var response = await SendAsync(HttpMethod.Get, Route("Users", "GetUsersSimpledList"), null, cancellationToken);
        return await ReadCollectionAsync<KeyValue>(response, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IEnumerable<KeyValue>?> GetUsersFullNameList(int unitId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Users", "GetUsersFullNameList"), null, cancellationToken);
        return await ReadCollectionAsync<KeyValue>(response, cancellationToken);
    }

    public async Task<FullUserDTO?> GetUserById(int id, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Route("Users", id.ToString()), null, cancellationToken);
        // The 404 check comes before ReadBodyAsync, so an unknown id gives null, while other
        // statuses go on to the body reader.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        return await ReadBodyAsync<FullUserDTO>(response, cancellationToken);
    }

    /// <summary>
    /// <c>POST /api/Users/AddUser</c> with the user DTO as body.
    /// </summary>
    public async Task<ResponseDetailDTO> AddUser(FullUserDTO userDto, UserDTO currentUser, int unitId, bool sendWelcomeEmail = true, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "AddUser"), userDto, cancellationToken);
        // Only AddUser passes "userResponse" to the reader. A null reply becomes a non-null
        // ResponseDetailDTO built from "Request failed" and true, the same fallback used by the
        // other write calls here.
        return await ReadResponseDetailAsync(response, cancellationToken, "userResponse")
               ?? new ResponseDetailDTO("Request failed", true);
    }

    /// <inheritdoc />
    public async Task<Result<ResponseDetailDTO>> AddUserResult(
        FullUserDTO userDto,
        UserDTO currentUser,
        int unitId,
        bool allowNullEmail = false,
        bool sendWelcomeEmail = true,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(
            HttpMethod.Post,
            Route("Users", "AddUser/result"),
            userDto,
            cancellationToken);

        // Unlike AddUser, no extra name is passed and there is no "Request failed" fallback, so a
        // null detail goes straight to ToResult together with the response.
        var responseDetail = await ReadResponseDetailAsync(response, cancellationToken);
        return ToResult(responseDetail, response);
    }

    public async Task<ResponseDetailDTO> EditUser(int id, FullUserDTO userDto, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Put, Route("Users", $"EditUser/{id}"), userDto, cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    public async Task<ResponseDetailDTO> DisableUser(int id, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        // Disabling uses DELETE, while EnableUser below uses PUT with no body. Both read a
        // ResponseDetailDTO the same way.
        using var response = await SendAsync(HttpMethod.Delete, Route("Users", $"DisableUser/{id}"), null, cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    public async Task<ResponseDetailDTO> EnableUser(int id, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Put, Route("Users", $"EnableUser/{id}"), null, cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    public async Task<ResponseDetailDTO> ChangeUserLanguageAsync(int userId, string languageCode, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        // The language code is escaped so it stays one path segment. For example, user 5 with
        // "pt-BR" gives "ChangeLanguage/5/pt-BR", while "en US" would become "en%20US".
        var route = Route("Users", $"ChangeLanguage/{userId}/{System.Uri.EscapeDataString(languageCode)}");
        using var response = await SendAsync(HttpMethod.Put, route, null, cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    /// <summary>
    /// Returns the user's saved UI language - <c>GET /api/Users/GetUserLanguage/{userId}</c>.
    /// An empty body yields a default <see cref="LanguageDTO"/>, never null.
    /// </summary>
    public async Task<LanguageDTO> GetUserLanguageAsync(int userId, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        var route = Route("Users", $"GetUserLanguage/{userId}");
        using var response = await SendAsync(HttpMethod.Get, route, null, cancellationToken);
        // A null body falls back to a freshly constructed LanguageDTO, so GetUserLanguageIdAsync
        // then reports whatever Id that default object holds.
        return await ReadBodyAsync<LanguageDTO>(response, cancellationToken) ?? new LanguageDTO();
    }

    /// <summary>
    /// The id of the user's saved UI language, via <see cref="GetUserLanguageAsync"/>.
    /// </summary>
    public async Task<int> GetUserLanguageIdAsync(int userId, CancellationToken cancellationToken = default)
    {
        // A blank UserDTO is enough because GetUserLanguageAsync does not send its currentUser
        // argument.
        var language = await GetUserLanguageAsync(userId, new UserDTO(), cancellationToken);
        return language.Id;
    }

    public async Task<string> GenerateChangePasswordCode(string email, CancellationToken cancellationToken = default)
    {
        // The email is wrapped in a StringObject body. A null string reply becomes string.Empty,
        // so this method never returns null, unlike ValidateChangePasswordCode below.
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "SendEmailForResetPasswordCode"), new StringObject { Value = email }, cancellationToken);
        return await ReadStringAsync(response, cancellationToken) ?? string.Empty;
    }

    public async Task<string?> ValidateChangePasswordCode(ChangePasswordCode code, CancellationToken cancellationToken = default)
    {
        // The reply is handed back as the raw string from ReadStringAsync, with null passed
        // through.
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "ValidateChangePasswordCode"), code, cancellationToken);
        return await ReadStringAsync(response, cancellationToken);
    }

    public async Task<bool> UpdateUserPassword(int userId, string newValue, CancellationToken cancellationToken = default)
    {
        // Only the new value is posted. The result is the status code alone, true for 200-299, and
        // the body is not read.
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "ChangePasswordMobile"), new StringObject { Value = newValue }, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// <c>POST /api/Users/StartPinLogin</c>.
    /// </summary>
    public async Task<ResponseDetailDTO?> StartPinLoginAsync(string emailOrUsername, string cif, CancellationToken cancellationToken = default)
    {
        // Both identifiers go in a StartPinLoginDTO body. The fallback means this method never
        // returns null despite its nullable return type.
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "StartPinLogin"), new StartPinLoginDTO(emailOrUsername, cif), cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    /// <summary>
    /// <c>POST /api/Users/LoginPin</c>.
    /// </summary>
    public async Task<(AuthenticateResponse? authenticateResponse, ResponseDetailDTO? response)> LoginPinAsync(string emailOrUsername, string cif, string pin, CancellationToken cancellationToken = default)
    {
        // The PIN joins the same two identifiers in a PinLoginDTO, and the reply is read as a
        // tuple like Authenticate.
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "LoginPin"), new PinLoginDTO(emailOrUsername, cif, pin), cancellationToken);
        return await ReadTupleAsync<AuthenticateResponse, ResponseDetailDTO>(response, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Result> StartPinLoginAsyncResult(string emailOrUsername, string cif, CancellationToken cancellationToken = default)
    {
        // No body is read here, and ToResult receives only the response with no parsed value.
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "StartPinLogin/result"), new StartPinLoginDTO(emailOrUsername, cif), cancellationToken);
        return ToResult(response);
    }

    /// <inheritdoc />
    public async Task<Result<AuthenticateResponse>> LoginPinAsyncResult(string emailOrUsername, string cif, string pin, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "LoginPin/result"), new PinLoginDTO(emailOrUsername, cif, pin), cancellationToken);
        var authenticateResponse = await ReadBodyAsync<AuthenticateResponse>(response, cancellationToken);
        return ToResult(authenticateResponse, response);
    }

    /// <inheritdoc />
    public async Task<Result> UserWithEmailOrUsernameExists(string emailOrUsername, string cif, CancellationToken cancellationToken = default)
    {
        // Both parts are escaped separately so a slash cannot add a path segment, e.g. "a/b" and
        // "x1" give "UserExists/a%2Fb/x1". The outcome is carried only by the Result built from
        // the response.
        var route = Route(
            "Users",
            "UserExists/" + System.Uri.EscapeDataString(emailOrUsername) + "/" + System.Uri.EscapeDataString(cif));

        using var response = await SendAsync(HttpMethod.Get, route, null, cancellationToken);
        return ToResult(response);
    }

    public async Task<bool> SendEmailForReset2FAAsync(ResetPasswordRequestDTO param, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "SendEmailForReset2FA"), param, cancellationToken);
        // The outcome is whatever bool ReadBoolAsync makes of the response, the same reading that
        // SendEmailForResetPassword and IsTokenValidAsync use.
        return await ReadBoolAsync(response, cancellationToken);
    }

    public async Task<bool> SendEmailForResetPassword(ResetPasswordRequestDTO param, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "SendEmailForResetPassword"), param, cancellationToken);
        return await ReadBoolAsync(response, cancellationToken);
    }

    public async Task<ResponseDetailDTO?> ResetPassword(ChangePasswordCode param, UserDTO currentUser, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "ResetPassword"), param, cancellationToken);
        // This falls back to the fixed "Request failed" detail, so the nullable return is never
        // null here.
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }

    /// <summary>
    /// <c>PUT /api/Users/LogoutMe</c>. The user is identified by the bearer token; true when
    /// the call succeeds.
    /// </summary>
    public async Task<bool> LogoutMeAsync(CancellationToken cancellationToken = default)
    {
        // The body is ignored: any 2xx status gives true and every other status gives false.
        using var response = await SendAsync(HttpMethod.Put, Route("Users", "LogoutMe"), null, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> IsTokenValidAsync(string jwt, CancellationToken cancellationToken = default)
    {
        // The token to check travels in a JwtDto body, separate from the bearer token the service
        // was constructed with.
        using var response = await SendAsync(HttpMethod.Post, Route("Users", "IsTokenValid"), new JwtDto(jwt), cancellationToken);
        return await ReadBoolAsync(response, cancellationToken);
    }
}
