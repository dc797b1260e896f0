/*
 * Fetches and adds bank accounts over the BankAccount routes. The lookups by company or person id
 * call ThrowIfFailedAsync before reading the collection. GetBankAccountById maps a 404 to null
 * before that check. AddBankAccount returns the reader's ResponseDetailDTO, or a fixed failure one
 * when the reader yields null.
 */
using TalviLix.Models.User.DTOs;
using MelviLin.Models;

namespace MiriMex.Authenticator.Client;

public sealed class BankAccountService : CoreService, IBankAccountService
{
    public BankAccountService(string baseUrl, string? bearerToken = null, string? externalKey = null, string apiPrefix = DefaultApiPrefix)
        : base(baseUrl, bearerToken, externalKey, apiPrefix)
    {
    }

    /// <summary>Form that reuses an existing <see cref="HttpClient"/>.</summary>
    public BankAccountService(HttpClient httpClient, string apiPrefix = DefaultApiPrefix, string? externalKey = null)
        : base(httpClient, apiPrefix, externalKey)
    {
    }

    public async Task<IEnumerable<BankAccountDTO>> GetBankAccountsByCompanyId(int companyId, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Get, Route("BankAccount", $"GetBankAccountsByCompanyId/{companyId}"), cancellationToken: cancellationToken);
        // The status is checked first, so the collection is only read from a response that has
        // passed ThrowIfFailedAsync.
        await ThrowIfFailedAsync(response, cancellationToken);

        return await ReadCollectionAsync<BankAccountDTO>(response, cancellationToken);
    }

    public async Task<IEnumerable<BankAccountDTO>> GetBankAccountsByPersonId(int personId, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Get, Route("BankAccount", $"GetBankAccountsByPersonId/{personId}"), cancellationToken: cancellationToken);
        await ThrowIfFailedAsync(response, cancellationToken);

        return await ReadCollectionAsync<BankAccountDTO>(response, cancellationToken);
    }

    public async Task<BankAccountDTO?> GetBankAccountById(int id, CancellationToken cancellationToken = default)
    {
        // The id alone forms the path segment, so id 7 becomes Route("BankAccount", "7").
        var response = await SendAsync(HttpMethod.Get, Route("BankAccount", id.ToString()), cancellationToken: cancellationToken);

        // The 404 test must come before ThrowIfFailedAsync; swapping them would send a missing
        // account through the failure check instead of returning null.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        await ThrowIfFailedAsync(response, cancellationToken);
        return await ReadBodyAsync<BankAccountDTO>(response, cancellationToken);
    }

    /// <summary>
    /// Unlike the reads, this method makes no ThrowIfFailedAsync call, and the ?? fallback keeps
    /// the result non-null.
    /// </summary>
    public async Task<ResponseDetailDTO> AddBankAccount(BankAccountDTO bankAccountDto, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(HttpMethod.Post, Route("BankAccount", "AddBankAccount"), bankAccountDto, cancellationToken);
        return await ReadResponseDetailAsync(response, cancellationToken)
               ?? new ResponseDetailDTO("Request failed", true);
    }
}
