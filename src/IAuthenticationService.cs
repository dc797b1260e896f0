/*
 * Declares PIN operations keyed by email and unit key: one that starts verification and returns a
 * Result, and one that checks a pin code and returns a Result<bool>.
 */
using System.Net.Http.Json;
using TalviLix.Models.User;
using MelviLin.Models;
using MelviLin.Results;
using System.Threading;
using System.Threading.Tasks;

namespace MiriMex.Authenticator.Client;
public interface IAuthenticationService
{
    Task<Result> StartPinVerificationAsync(string email, string unitKey, CancellationToken cancellationToken = default);
    Task<Result<bool>> VerifyPinAsync(string email, string unitKey, string pinCode, CancellationToken cancellationToken = default);
}
