/*
 * Declares land operations: list, lookups by id or cadastral number that may return null, land use
 * categories, add, edit, soft delete, and setting a land's owners through a SetLandOwnersRequest.
 * Every write returns a ResponseDetailDTO, and every call accepts an optional cancellation token.
 */
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using MelviLin.Models;
using MiriMex.Authenticator.Client.Lands;

namespace MiriMex.Authenticator.Client;

public interface ILandService
{
    Task<IEnumerable<LandDTO>> GetLands(CancellationToken cancellationToken = default);
    Task<LandDTO?> GetLandById(int id, CancellationToken cancellationToken = default);
    Task<LandDTO?> GetLandByCadastralNumber(string cadastralNumber, CancellationToken cancellationToken = default);
    Task<IEnumerable<LandUseCategoryDTO>> GetLandUseCategories(CancellationToken cancellationToken = default);
    Task<ResponseDetailDTO> AddLand(LandDTO land, CancellationToken cancellationToken = default);
    Task<ResponseDetailDTO> EditLand(int id, LandDTO land, CancellationToken cancellationToken = default);
    Task<ResponseDetailDTO> SoftDeleteLand(int id, CancellationToken cancellationToken = default);
    Task<ResponseDetailDTO> SetLandOwners(SetLandOwnersRequest request, CancellationToken cancellationToken = default);
}
