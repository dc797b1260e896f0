/*
 * Declares address operations: list all, fetch by id, add one or a list, edit by id and delete by
 * id. Writes return a ResponseDetailDTO, and every method accepts an optional cancellation token.
 */
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using MelviLin.Models;
using TalviLix.Models.ContextGeneral;

namespace MiriMex.Authenticator.Client;

public interface IAddressService
{
    Task<IEnumerable<AddressDTO>> GetAllAddresses(CancellationToken cancellationToken = default);
    Task<AddressDTO> GetAddressById(int id, CancellationToken cancellationToken = default);
    Task<ResponseDetailDTO> AddAddress(AddressDTO addressDto, CancellationToken cancellationToken = default);
    Task<ResponseDetailDTO> AddAddresses(List<AddressDTO> addressesDto, CancellationToken cancellationToken = default);
    Task<ResponseDetailDTO> EditAddress(int id, AddressDTO addressDto, CancellationToken cancellationToken = default);
    Task<ResponseDetailDTO> DeleteAddress(int id, CancellationToken cancellationToken = default);
}
