/*
 * Declares company operations: list all, get by id or by CIF, fetch AnafCompanyDTO data for one
 * CUI or for a sequence of CUIs, and add a company. The batch lookup returns a read-only list and
 * the add returns a ResponseDetailDTO.
 */
using System.Net.Http.Json;
using MelviLin.Models;
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User.DTOs;
using System.Threading;
using System.Threading.Tasks;

namespace MiriMex.Authenticator.Client;

public interface ICompanyService
{
    Task<IEnumerable<CompanyDTO>> GetAllCompanies(CancellationToken cancellationToken = default);
    Task<CompanyDTO> GetCompanyById(int id, CancellationToken cancellationToken = default);
    Task<CompanyDTO> GetCompanyByCif(string cif, CancellationToken cancellationToken = default);
    Task<AnafCompanyDTO> GetAnafCompanyData(string cui, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AnafCompanyDTO>> GetAnafCompaniesData(IEnumerable<string> cuis, CancellationToken cancellationToken = default);
    Task<ResponseDetailDTO> AddCompany(CompanyDTO companyDto, CancellationToken cancellationToken = default);
}
