using TalviLix.Models.User.DTOs;
using MelviLin.Models;

namespace MiriMex.Authenticator.Client;

/// <summary>
/// Resolves a third party; returns the resolution together with the server response detail.
/// </summary>
public interface IThirdPartyService
{
    Task<(ThirdPartyResolveResult Result, ResponseDetailDTO Response)> Resolve(
        ThirdPartyResolveRequest request,
        CancellationToken cancellationToken = default);
}
