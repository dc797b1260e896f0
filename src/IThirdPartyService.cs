using TalviLix.Models.User.DTOs;
using MelviLin.Models;

namespace MiriMex.Authenticator.Client;

/// <summary>
/// Resolves a third party; returns the resolution together with the server response detail.
/// </summary>
public interface IThirdPartyService
{
    /// <summary>
    /// Sends a third-party resolve request. Returns (null, error) when the request is
    /// rejected or the response body comes back empty.
    /// </summary>
    Task<(ThirdPartyResolveResult? Result, ResponseDetailDTO? Error)> Resolve(
        ThirdPartyResolveRequest request,
        CancellationToken cancellationToken = default);
}
