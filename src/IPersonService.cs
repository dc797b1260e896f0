/*
 * Declares person operations. All of them take the acting UserDTO except GetPersonByCnp. Two
 * AddPerson overloads differ only by an explicit unitId, and removal comes as both DeletePerson
 * and SoftDeletePerson. Every method accepts an optional cancellation token.
 */
using System.Net.Http.Json;
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User;
using MelviLin.Models.User;
using MelviLin.Models;
using System.Threading;
using System.Threading.Tasks;


namespace MiriMex.Authenticator.Client;

public interface IPersonService
{

    /// <summary>
    /// unitId is nullable here, unlike the int unitId taken by the first AddPerson overload.
    /// </summary>
    Task<IEnumerable<PersonDTO>> GetAllPersons(UserDTO currentUser, int? unitId, CancellationToken cancellationToken = default);

    Task<PersonDTO> GetPersonById(int id, UserDTO currentUser, CancellationToken cancellationToken = default);

    Task<PersonDTO> GetPersonByCnp(string cnp, CancellationToken cancellationToken = default);

    Task<ResponseDetailDTO> AddPerson(PersonDTO personDto, UserDTO currentUser, int unitId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Without a unitId argument; callers that have a unit pick the overload above instead.
    /// </summary>
    Task<ResponseDetailDTO> AddPerson(PersonDTO personDto, UserDTO currentUser, CancellationToken cancellationToken = default);

    Task<ResponseDetailDTO> EditPerson(int id, PersonDTO personDto, UserDTO currentUser, CancellationToken cancellationToken = default);

    /// <summary>
    /// DeletePerson and SoftDeletePerson share a signature, so the method name alone decides which
    /// operation a caller gets.
    /// </summary>
    Task<ResponseDetailDTO> DeletePerson(int id, UserDTO currentUser, CancellationToken cancellationToken = default);

    Task<ResponseDetailDTO> SoftDeletePerson(int id, UserDTO currentUser, CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronizes the addresses linked to a person.
    /// </summary>
    Task<ResponseDetailDTO> SyncPersonAddresses(
        int personId,
        List<AddressDTO> addresses,
        UserDTO currentUser,
        CancellationToken cancellationToken = default);

}
