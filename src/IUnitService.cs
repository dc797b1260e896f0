/*
 * Declares the asynchronous unit operations: listing, reading, adding, editing, disabling, logo
 * and locality lookups, and address syncing. Calls by numeric id take the acting UserDTO, while
 * the four lookups by string uniqueIdentifier take no user. Add, edit, disable and address sync
 * return a ResponseDetailDTO. Every method accepts an optional CancellationToken.
 */
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User;
using MelviLin.Models;
using MelviLin.Models.User;

namespace MiriMex.Authenticator.Client
{
    using System.Threading;
    using MiriMex.Authenticator.Client.Contracts;

    public interface IUnitService
    {
        Task<IEnumerable<UnitNameDTO>> GetAllUnitsNames(UserDTO currentUser, CancellationToken cancellationToken = default);
        /// <summary>
        /// The languageId passed here and to GetUnitById, AddUnit and EditUnit is a separate
        /// argument from currentUser, so callers supply it themselves.
        /// </summary>
        Task<IEnumerable<UnitDTO>> GetAllUnits(UserDTO currentUser, int languageId, CancellationToken cancellationToken = default);
        Task<UnitDTO> GetUnitById(int id, UserDTO currentUser, int languageId, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> AddUnit(UnitDTO unitDto, UserDTO currentUser, int languageId, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> EditUnit(int id, UnitDTO unitDto, UserDTO currentUser, int languageId, CancellationToken cancellationToken = default);
        Task<ResponseDetailDTO> DisableUnit(int id, UserDTO currentUser, CancellationToken cancellationToken = default);
        Task<UnitDTO> GetUnitByUniqueIdentifier(string uniqueIdentifier, CancellationToken cancellationToken = default);
        Task<UnitDetailsDTO> GetUnitDetailsByUnitKey(string uniqueIdentifier, CancellationToken cancellationToken = default);
        Task<List<UnitLocalityDTO>> GetUnitLocalitiesByUnitKey(string uniqueIdentifier, CancellationToken cancellationToken = default);
        /// <summary>
        /// When variant is omitted it is UnitLogoVariants.Default; the parameter is a plain string,
        /// so the constants are not enforced by the type.
        /// </summary>
        Task<UnitLogoResult> GetUnitLogo(string uniqueIdentifier, string variant = UnitLogoVariants.Default, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the full list of addresses for one unit in a single call.
        /// </summary>
        Task<ResponseDetailDTO> SyncUnitAddresses(int id, List<AddressDTO> addresses, UserDTO currentUser, CancellationToken cancellationToken = default);
    }
}
