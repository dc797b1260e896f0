/*
 * Declares the asynchronous user and authentication operations: sign-in, token refresh, sign-up,
 * user listing and editing, language settings, password codes and resets, pin login, logout and
 * token checks. Several operations come in two shapes: one returns a tuple of a nullable payload
 * and a nullable ResponseDetailDTO, and a Result-suffixed twin returns a Result wrapper. Most
 * calls that read or change a user take the acting UserDTO as currentUser. Every method accepts an
 * optional CancellationToken.
 */
namespace MiriMex.Authenticator.Client
{
    using System.Threading;
    using TalviLix.Models.User;
    using TalviLix.Models.User.DTOs;
    using MelviLin.Models;
    using MelviLin.Models.User;
    using MelviLin.Results;

    public interface IUserService
    {
        /// <summary>
        /// Both tuple elements are nullable, so callers check each one rather than assuming either
        /// is set.
        /// </summary>
        Task<(PreAuthenticateResponse? preAuthenticateResponse, ResponseDetailDTO? response)> PreAuthenticate(PreAuthenticateRequest model, UserDTO currentUser, CancellationToken cancellationToken = default);
        Task<Result<PreAuthenticateResponse>> PreAuthenticateResult(PreAuthenticateRequest model, UserDTO currentUser, CancellationToken cancellationToken = default);
        Task<(AuthenticateResponse? authenticateResponse, ResponseDetailDTO? response)> Authenticate(AuthenticateRequest model, CancellationToken cancellationToken = default);
        Task<Result<AuthenticateResponse>> AuthenticateResult(AuthenticateRequest model, CancellationToken cancellationToken = default);
        /// <summary>
        /// Offered only in the Result shape; validJwtMinutes is supplied by the caller rather than
        /// held by the service.
        /// </summary>
        Task<Result<AuthenticateResponse>> RefreshToken(string refreshToken, string ipAddress, string installId, int validJwtMinutes, CancellationToken cancellationToken = default);
        Task<(AuthenticateResponse? authenticateResponse, ResponseDetailDTO? response)> SignUp(SignUpRequest model, CancellationToken cancellationToken = default);
        Task<IEnumerable<FullUserDTO>> GetAllUsers(UserDTO currentUser, int unitId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike GetAllUsers, these two lists take only unitId, with no currentUser, and return
        /// KeyValue pairs instead of FullUserDTO.
        /// </summary>
        Task<IEnumerable<KeyValue>> GetUsersSimpledList(int unitId, CancellationToken cancellationToken = default);
        Task<IEnumerable<KeyValue>> GetUsersFullNameList(int unitId, CancellationToken cancellationToken = default);
        Task<FullUserDTO> GetUserById(int id, UserDTO currentUser, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> AddUser(FullUserDTO userDto, UserDTO currentUser, int unitId, bool sendWelcomeEmail = true, CancellationToken cancellationToken = default);
        /// <summary>
        /// allowNullEmail sits before sendWelcomeEmail, so a caller passing a single extra bool
        /// positionally sets allowNullEmail, not the welcome email flag, which differs from
        /// AddUser.
        /// </summary>
        Task<Result<ResponseDetailDTO>> AddUserResult(FullUserDTO userDto, UserDTO currentUser, int unitId, bool allowNullEmail = false, bool sendWelcomeEmail = true, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> EditUser(int id, FullUserDTO userDto, UserDTO currentUser, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> DisableUser(int id, UserDTO currentUser, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> EnableUser(int id, UserDTO currentUser, CancellationToken cancellationToken = default);

        Task<ResponseDetailDTO> ChangeUserLanguageAsync(
            int userId,
            string languageCode,
            UserDTO currentUser,
            CancellationToken cancellationToken = default);

        Task<LanguageDTO> GetUserLanguageAsync(
            int userId,
            UserDTO currentUser,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Unlike GetUserLanguageAsync, this takes no currentUser and returns only the numeric id.
        /// </summary>
        Task<int> GetUserLanguageIdAsync(
            int userId,
            CancellationToken cancellationToken = default);

        Task<string> GenerateChangePasswordCode(string email, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the same ChangePasswordCode type that ResetPassword takes below.
        /// </summary>
        Task<string> ValidateChangePasswordCode(ChangePasswordCode code, CancellationToken cancellationToken = default);
        Task<bool> UpdateUserPassword(int userId, string newValue, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> StartPinLoginAsync(string emailOrUsername, string cif, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the same email-or-username and cif as StartPinLoginAsync, plus the pin; the start
        /// call returns only a ResponseDetailDTO, not an AuthenticateResponse.
        /// </summary>
        Task<(AuthenticateResponse? authenticateResponse, ResponseDetailDTO? response)> LoginPinAsync(string emailOrUsername, string cif, string pin, CancellationToken cancellationToken = default);
        Task<Result> StartPinLoginAsyncResult(string emailOrUsername, string cif, CancellationToken cancellationToken = default);
        Task<Result<AuthenticateResponse>> LoginPinAsyncResult(string emailOrUsername, string cif, string pin, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns a non-generic Result, so it carries success or failure but no user data.
        /// </summary>
        Task<Result> UserWithEmailOrUsernameExists(string emailOrUsername, string cif, CancellationToken cancellationToken = default);

        /// <summary>
        /// Shares ResetPasswordRequestDTO with SendEmailForResetPassword; both return only a bool.
        /// </summary>
        Task<bool> SendEmailForReset2FAAsync(
            ResetPasswordRequestDTO param,
            UserDTO currentUser,
            CancellationToken cancellationToken = default);

        Task<bool> SendEmailForResetPassword(
            ResetPasswordRequestDTO param,
            UserDTO currentUser,
            CancellationToken cancellationToken = default);

        Task<ResponseDetailDTO> ResetPassword(
            ChangePasswordCode param,
            UserDTO currentUser,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes no user or token argument.
        /// </summary>
        Task<bool> LogoutMeAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Receives the raw JWT as a string.
        /// </summary>
        Task<bool> IsTokenValidAsync(string jwt, CancellationToken cancellationToken = default);
    }
}
