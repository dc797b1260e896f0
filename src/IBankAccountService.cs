/*
 * Declares bank account lookups by company id, by person id and by account id, plus adding an
 * account. Lookups return IEnumerable or single DTOs, the add returns a ResponseDetailDTO, and
 * each call takes an optional cancellation token.
 */
using System.Net.Http.Json;
using TalviLix.Models.User.DTOs;
using MelviLin.Models;
using System.Threading;
using System.Threading.Tasks;

namespace MiriMex.Authenticator.Client;

public interface IBankAccountService
{
    Task<IEnumerable<BankAccountDTO>> GetBankAccountsByCompanyId(int companyId, CancellationToken cancellationToken = default);
    Task<IEnumerable<BankAccountDTO>> GetBankAccountsByPersonId(int personId, CancellationToken cancellationToken = default);
    Task<BankAccountDTO> GetBankAccountById(int id, CancellationToken cancellationToken = default);
    Task<ResponseDetailDTO> AddBankAccount(BankAccountDTO bankAccountDto, CancellationToken cancellationToken = default);
}
