/*
 * Declares bank reads: the full bank list, and a single bank looked up by an IBAN string.
 */
using System.Net.Http.Json;
using TalviLix.Models.User.DTOs;
using System.Threading;
using System.Threading.Tasks;

namespace MiriMex.Authenticator.Client;

public interface IBankService
{
    Task<IEnumerable<BankDTO>> GetAllBanks(CancellationToken cancellationToken = default);
    Task<BankDTO> GetBankByIban(string iban, CancellationToken cancellationToken = default);
}
