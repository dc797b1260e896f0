/*
 * Reads the bank list and looks up a single bank by IBAN over the Bank routes. It checks the
 * status with ThrowIfFailedAsync before each read and maps a 404 on the IBAN lookup to null.
 */
using TalviLix.Models.User.DTOs;

namespace MiriMex.Authenticator.Client;

public sealed class BankService : CoreService, IBankService
{
    public BankService(string baseUrl, string? bearerToken = null, string? externalKey = null, string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix)
    {
    }

    /// <summary>Form that reuses an existing <see cref="HttpClient"/>.</summary>
    public BankService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey)
    {
    }

    public async Task<IEnumerable<BankDTO>> GetAllBanks(CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Get, Route("Bank", "GetAllBanks"), cancellationToken: cancellationToken);
        await ThrowIfFailedAsync(response, cancellationToken);

        return await ReadCollectionAsync<BankDTO>(response, cancellationToken);
    }

    public async Task<BankDTO?> GetBankByIban(string iban, CancellationToken cancellationToken = default)
    {
        // The IBAN is trimmed and then escaped as one path segment, so " AB12 34 " is sent as
        // "AB12%2034". A null iban throws at Trim.
        var response = await SendAsync(
            HttpMethod.Get,
            Route("Bank", "GetBankByIban/" + Uri.EscapeDataString(iban.Trim())),
            cancellationToken: cancellationToken);

        // The 404 test comes before ThrowIfFailedAsync, so an unknown IBAN yields null.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadBodyAsync<BankDTO>(response, cancellationToken);
    }
}
