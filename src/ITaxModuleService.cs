/*
 * Declares tax module payer queries by unit id and CNP: a payer search with a concatTaxName flag
 * and a declarations fetch, both returning a TaxModuleRawResponse.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MelviLin.DTOs.TaxModule;
using MelviLin.Models;

namespace MiriMex.Authenticator.Client;

public interface ITaxModuleService
{
    Task<TaxModuleRawResponse> SearchTaxModulePayerAsync(int unitId, string cnp, bool concatTaxName, CancellationToken cancellationToken = default);
    Task<TaxModuleRawResponse> GetTaxModulePayerDeclarationsAsync(int unitId, string cnp, CancellationToken cancellationToken = default);
}
