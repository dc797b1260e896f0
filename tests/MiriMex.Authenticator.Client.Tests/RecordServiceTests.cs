/*
 * Walks each record client through its calls against queued replies, then checks three things: the
 * value each method returns, the verb and path of every request in order, and the JSON body sent
 * for writes. Replies are consumed in order, so the Reply chain must match the order of the
 * service calls after it. The file also covers lookup inputs that are trimmed and escaped, a
 * company register batch that drops blanks and repeats, a third-party resolve that turns failures
 * into an error detail, tax module calls that return status and body raw, and lookups that read a
 * 404 as null.
 */
using System.Net;
using MelviLin.Models.User;
using Microsoft.Extensions.DependencyInjection;
using MiriMex.Authenticator.Client.Exceptions;
using MiriMex.Authenticator.Client.Lands;
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User;
using TalviLix.Models.User.DTOs;
using static MiriMex.Authenticator.Client.Tests.Harness;

namespace MiriMex.Authenticator.Client.Tests;

public class RecordServiceTests
{
    /// <summary>
    /// One empty UserDTO is shared by every call that takes a current user; nothing in these tests
    /// depends on its contents.
    /// </summary>
    private static readonly UserDTO CurrentUser = new();

    [Fact]
    public async Task Persons_are_listed_read_added_edited_deleted_and_given_addresses()
    {
        var (persons, fake) = Make<IPersonService>();
        // Eight replies for the eight calls below, in the same order.
        fake.Reply("""[{"id":5,"firstName":"Ana"}]""")
            .Reply("""{"id":5,"cnp":"1900101"}""")
            .Reply("""{"id":5,"lastName":"Pop"}""")
            .Reply("""{"message":"Person added"}""")
            .Reply("""{"message":"Person edited"}""")
            .Reply("""{"message":"Person deleted"}""")
            .Reply("""{"message":"Person disabled"}""")
            .Reply("""{"message":"Addresses saved"}""");
        // Id is left at its default, so the body is expected to hold "id":0 with camelCase names,
        // while unset members such as lastName are left out.
        var person = new PersonDTO { FirstName = "Ana", Cnp = "1900101" };

        Assert.Equal("Ana", (await persons.GetAllPersons(CurrentUser, null)).Single().FirstName);
        Assert.Equal("1900101", (await persons.GetPersonById(5, CurrentUser)).Cnp);
        // The CNP is passed with spaces, and the recorded path shows it trimmed before it goes
        // into the URL.
        Assert.Equal("Pop", (await persons.GetPersonByCnp(" 1900101 ")).LastName);
        Assert.Equal("Person added", (await persons.AddPerson(person, CurrentUser, 1)).Message);
        Assert.Equal("Person edited", (await persons.EditPerson(5, person, CurrentUser)).Message);
        Assert.Equal("Person deleted", (await persons.DeletePerson(5, CurrentUser)).Message);
        Assert.Equal("Person disabled", (await persons.SoftDeletePerson(5, CurrentUser)).Message);
        Assert.Equal("Addresses saved", (await persons.SyncPersonAddresses(5, [], CurrentUser)).Message);

        // The call list also fixes each verb: a delete uses DELETE, a soft delete uses PUT, and an
        // edit uses POST with the id in the path.
        Assert.Equal([
            "GET /api/Person/GetAllPersons", "GET /api/Person/5", "GET /api/Person/GetPersonByCnp/1900101", "POST /api/Person/AddPerson",
            "POST /api/Person/EditPerson/5", "DELETE /api/Person/DeletePerson/5", "PUT /api/Person/SoftDeletePerson/5", "POST /api/Person/5/addresses"], fake.Calls);
        Assert.Equal("""{"id":0,"firstName":"Ana","cnp":"1900101"}""", fake.Sent[3].Body);
        // An empty address list is still sent, as the JSON body [].
        Assert.Equal("[]", fake.Sent[7].Body);
    }

    [Fact]
    public async Task Addresses_are_listed_read_added_edited_and_deleted()
    {
        var (addresses, fake) = Make<IAddressService>();
        // The second reply is a 404 with an empty body, for which GetAddressById must return null
        // rather than throw.
        fake.Reply("""[{"id":4,"street":"Main"}]""")
            .Reply(HttpStatusCode.NotFound, "")
            .Reply("""{"message":"Address added"}""")
            .Reply("""{"message":"Addresses added"}""")
            .Reply("""{"message":"Address edited"}""")
            .Reply("""{"message":"Address deleted"}""");
        var address = new AddressDTO { Street = "Main", Number = "1" };

        Assert.Equal("Main", (await addresses.GetAllAddresses()).Single().Street);
        Assert.Null(await addresses.GetAddressById(4));
        Assert.Equal("Address added", (await addresses.AddAddress(address)).Message);
        Assert.Equal("Addresses added", (await addresses.AddAddresses([address, address])).Message);
        Assert.Equal("Address edited", (await addresses.EditAddress(4, address)).Message);
        Assert.Equal("Address deleted", (await addresses.DeleteAddress(4)).Message);

        Assert.Equal([
            "GET /api/Address/GetAllAddresses", "GET /api/Address/4", "POST /api/Address/AddAddress", "POST /api/Address/AddAddresses",
            "POST /api/Address/EditAddress/4", "DELETE /api/Address/DeleteAddress/4"], fake.Calls);
        Assert.Equal("""{"id":0,"street":"Main","number":"1"}""", fake.Sent[2].Body);
    }

    [Fact]
    public async Task Companies_are_listed_read_and_added()
    {
        var (companies, fake) = Make<ICompanyService>();
        // The list comes back in a lowercase data envelope, which the collection reader accepts
        // like a bare array.
        fake.Reply("""{"data":[{"id":3,"name":"Acme"}]}""")
            .Reply("""{"id":3,"cif":"RO 1"}""")
            .Reply("""{"id":3,"name":"Acme"}""")
            .Reply("""{"message":"Company added"}""");

        Assert.Equal("Acme", (await companies.GetAllCompanies()).Single().Name);
        Assert.Equal("RO 1", (await companies.GetCompanyById(3)).Cif);
        // The CIF is trimmed to RO 1, but its inner space stays and is escaped as %20 in the path.
        Assert.Equal(3, (await companies.GetCompanyByCif(" RO 1 ")).Id);
        Assert.Equal("Company added", (await companies.AddCompany(new CompanyDTO { Name = "Acme" })).Message);

        Assert.Equal([
            "GET /api/Company/GetAllCompanies", "GET /api/Company/3", "GET /api/Company/GetCompanyByCif/RO%201", "POST /api/Company/AddCompany"], fake.Calls);
        Assert.Equal("""{"id":0,"name":"Acme"}""", fake.Sent[3].Body);
    }

    [Fact]
    public async Task Company_register_is_asked_by_cui_one_or_many_without_blanks_or_repeats()
    {
        var (companies, fake) = Make<ICompanyService>();
        // Only three replies are queued for four calls, because the all-blank batch must send no
        // request at all; if it did, the empty queue would make the fake throw.
        fake.Reply("""{"cui":"123","found":true,"name":"Acme"}""")
            .Reply(OK, "")
            .Reply("""{"data":[{"cui":"123","found":true},{"cui":"456","found":false}]}""");

        Assert.Equal("Acme", (await companies.GetAnafCompanyData(" 123 ")).Name);
        // An empty 200 still yields a result that carries the trimmed code it asked for, with
        // Found false.
        var missing = await companies.GetAnafCompanyData(" 789 ");
        Assert.Equal("789", missing.Cui);
        Assert.False(missing.Found);
        // The input " 123", "123", "", "456 " is trimmed, the blank is dropped and the repeated
        // 123 removed, leaving ["123","456"] as the batch body. The results are read from the data
        // envelope.
        Assert.Equal(["123", "456"], (await companies.GetAnafCompaniesData([" 123", "123", "", "456 "])).Select(c => c.Cui));
        Assert.Empty(await companies.GetAnafCompaniesData(["", " "]));

        Assert.Equal(["GET /api/Company/GetAnafData/123", "GET /api/Company/GetAnafData/789", "POST /api/Company/GetAnafDataBatch"], fake.Calls);
        Assert.Equal("""["123","456"]""", fake.Sent[2].Body);
    }

    [Fact]
    public async Task Banks_are_listed_and_found_by_iban()
    {
        var (banks, fake) = Make<IBankService>();
        fake.Reply("""[{"id":1,"name":"Bank A","code":"AAAA"}]""").Reply("""{"id":1,"code":"AAAA"}""");

        Assert.Equal("Bank A", (await banks.GetAllBanks()).Single().Name);
        // The IBAN's outer spaces are trimmed and the inner space is escaped to %20; the letters
        // keep their case.
        Assert.Equal("AAAA", (await banks.GetBankByIban(" RO49 AAAA ")).Code);

        Assert.Equal(["GET /api/Bank/GetAllBanks", "GET /api/Bank/GetBankByIban/RO49%20AAAA"], fake.Calls);
    }

    [Fact]
    public async Task Bank_accounts_are_listed_by_owner_read_and_added()
    {
        var (accounts, fake) = Make<IBankAccountService>();
        fake.Reply("""[{"id":9,"companyId":3}]""")
            .Reply("""[{"id":8,"personId":5}]""")
            .Reply("""{"id":9,"iban":"RO49AAAA"}""")
            .Reply("""{"message":"Account added"}""");

        // Each owner kind has its own path, with the owner id as a path segment.
        Assert.Equal(3, (await accounts.GetBankAccountsByCompanyId(3)).Single().CompanyId);
        Assert.Equal(5, (await accounts.GetBankAccountsByPersonId(5)).Single().PersonId);
        Assert.Equal("RO49AAAA", (await accounts.GetBankAccountById(9)).Iban);
        Assert.Equal("Account added", (await accounts.AddBankAccount(new BankAccountDTO { Iban = "RO49AAAA", PersonId = 5 })).Message);

        Assert.Equal([
            "GET /api/BankAccount/GetBankAccountsByCompanyId/3", "GET /api/BankAccount/GetBankAccountsByPersonId/5",
            "GET /api/BankAccount/9", "POST /api/BankAccount/AddBankAccount"], fake.Calls);
        // Only Iban and PersonId are set, so companyId does not appear in the body, while id is
        // still written as 0.
        Assert.Equal("""{"id":0,"iban":"RO49AAAA","personId":5}""", fake.Sent[3].Body);
    }

    [Fact]
    public async Task Papers_are_read_added_edited_and_given_to_a_person()
    {
        var (papers, fake) = Make<IPaperService>();
        fake.Reply("""{"id":2,"series":"AB"}""")
            .Reply("""{"message":"Paper added"}""")
            .Reply("""{"message":"Paper edited"}""")
            .Reply("""{"message":"Paper linked"}""");
        var paper = new PaperDTO { Series = "AB", Number = "123456" };

        Assert.Equal("AB", (await papers.GetPaperById(2)).Series);
        Assert.Equal("Paper added", (await papers.AddPaper(paper)).Message);
        Assert.Equal("Paper edited", (await papers.EditPaper(2, paper)).Message);
        // Both ids go into the path, person first, and no body is sent, which the null Body check
        // below confirms.
        Assert.Equal("Paper linked", (await papers.AddPersonPaper(5, 2)).Message);

        Assert.Equal(["GET /api/Paper/2", "POST /api/Paper/AddPaper", "POST /api/Paper/EditPaper/2", "POST /api/Paper/AddPersonPaper/5/2"], fake.Calls);
        Assert.Equal("""{"id":0,"series":"AB","number":"123456"}""", fake.Sent[1].Body);
        Assert.Null(fake.Sent[3].Body);
    }

    [Fact]
    public async Task Reports_are_listed_read_added_edited_and_deleted()
    {
        var (reports, fake) = Make<IReportService>();
        // The three write calls each get a bare JSON true, which the boolean reader turns into
        // true.
        fake.Reply("""[{"id":1,"name":"Taxes"}]""")
            .Reply("""{"id":1,"name":"Taxes"}""")
            .Reply("true").Reply("true").Reply("true")
            .Reply("""[{"id":1,"name":"Taxes"}]""");
        // Id is set here, so the edit body carries "id":1 rather than the 0 seen in other writes.
        var report = new AuthReportReport { Id = 1, Name = "Taxes" };

        Assert.Equal("Taxes", (await reports.GetReports(CurrentUser)).Single().Name);
        Assert.Equal("Taxes", (await reports.GetReport(1)).Name);
        Assert.True(await reports.AddReport(report, CurrentUser));
        Assert.True(await reports.EditReport(report));
        Assert.True(await reports.DeleteReport(1));
        Assert.Equal("Taxes", (await reports.GetReportPermision(CurrentUser)).Single().Name);

        Assert.Equal([
            "GET /api/Reports/getReports", "GET /api/Reports/getReport/1", "POST /api/Reports/addReport",
            "PUT /api/Reports/editReport", "DELETE /api/Reports/deleteReport/1", "GET /api/Reports/getReportPermision"], fake.Calls);
        // Reports differ from the other clients: an edit uses PUT, and the action names in the
        // path are lowercase.
        Assert.Equal("""{"id":1,"name":"Taxes"}""", fake.Sent[3].Body);
    }

    [Fact]
    public async Task Third_party_is_resolved()
    {
        var (thirdParties, fake) = Make<IThirdPartyService>();
        fake.Reply("""{"personId":5,"bankAccountId":9}""");

        // Resolve returns the result and a detail as a pair; on success the detail is still
        // present, with Err false.
        var (result, detail) = await thirdParties.Resolve(new ThirdPartyResolveRequest { Name = "Ana Pop", Code = "1900101", Iban = "RO49AAAA" });

        Assert.Equal(5, result!.PersonId);
        Assert.Equal(9, result.BankAccountId);
        Assert.False(detail!.Err);
        Assert.Equal("POST /api/ThirdParty/Resolve", fake.Sent[0].ToString());
        // Only the three request fields are sent, in camelCase and in declaration order.
        Assert.Equal("""{"name":"Ana Pop","code":"1900101","iban":"RO49AAAA"}""", fake.Sent[0].Body);
    }

    /// <summary>
    /// Every failure yields a null result and a detail with Err set. A JSON message from the server
    /// is passed through, 403 and 500 get fixed texts, and a 200 with no body counts as a failure
    /// too. StartsWith allows more text after these prefixes.
    /// </summary>
    [Theory]
    [InlineData(400, """{"message":"IBAN is not valid"}""", "IBAN is not valid")]
    [InlineData(403, "", "Forbidden: the user lacks the permission")]
    [InlineData(500, "", "Request failed (500 Internal Server Error).")]
    [InlineData(200, "", "Empty response")]
    public async Task Third_party_failures_come_back_as_an_error_detail(int status, string body, string message)
    {
        var (thirdParties, fake) = Make<IThirdPartyService>();
        fake.Reply((HttpStatusCode)status, body);

        var (result, error) = await thirdParties.Resolve(new ThirdPartyResolveRequest { Code = "1900101" });

        Assert.Null(result);
        Assert.True(error!.Err);
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public async Task Tax_module_answers_come_back_raw()
    {
        var (taxModule, fake) = Make<ITaxModuleService>();
        // The replies are a JSON 200, a 400 whose JSON reports the module as not configured, and a
        // 502 with a plain-text body.
        fake.Reply("""{"name":"Ana Pop"}""")
            .Reply(HttpStatusCode.BadRequest, """{"isConfigured":false,"message":"Tax module not set up"}""")
            .Reply(HttpStatusCode.BadGateway, "upstream down", "text/plain");

        var found = await taxModule.SearchTaxModulePayerAsync(3, "1900101", true);
        Assert.Equal(200, found.StatusCode);
        Assert.Equal("""{"name":"Ana Pop"}""", found.Body);
        var notSetUp = await taxModule.GetTaxModulePayerDeclarationsAsync(3, "1900101");
        // The 400's JSON is unpacked into IsConfigured false and its message, leaving Body null.
        Assert.Equal((false, "Tax module not set up", null), (notSetUp.IsConfigured, notSetUp.ErrorMessage, notSetUp.Body));
        var down = await taxModule.GetTaxModulePayerDeclarationsAsync(3, "1900101");
        // A non-JSON error body leaves IsConfigured null and serves as both ErrorMessage and the
        // raw Body, and the numeric status is kept.
        Assert.Equal((502, null, "upstream down", "upstream down"), (down.StatusCode, down.IsConfigured, down.ErrorMessage, down.Body));

        // The boolean argument becomes the concatTaxName query value, written as lowercase true.
        Assert.Equal("GET /api/External/taxmodule/3/searchPayer/1900101?concatTaxName=true", fake.Sent[0].ToString());
        Assert.Equal("GET /api/External/taxmodule/3/payerDeclarations/1900101", fake.Sent[1].ToString());
    }

    [Fact]
    public async Task Lands_are_listed_found_added_edited_deleted_and_given_owners()
    {
        var (lands, fake) = Make<ILandService>();
        fake.Reply("""[{"id":1,"cadastralNumber":"123/A"}]""")
            .Reply("""{"id":1,"name":"Field"}""")
            .Reply("""{"id":1,"cadastralNumber":"123/A"}""")
            .Reply("""[{"id":1,"code":"A","name":"Arable"}]""")
            .Reply("""{"message":"Land added"}""")
            .Reply("""{"message":"Land edited"}""")
            .Reply("""{"message":"Land deleted"}""")
            .Reply("""{"message":"Owners set"}""");
        var land = new LandDTO { Name = "Field", CadastralNumber = "123/A" };

        Assert.Equal("123/A", (await lands.GetLands()).Single().CadastralNumber);
        Assert.Equal("Field", (await lands.GetLandById(1))!.Name);
        // The cadastral number is trimmed, and its slash is escaped to %2F, as the call list
        // shows, so it stays a single path segment.
        Assert.Equal(1, (await lands.GetLandByCadastralNumber(" 123/A "))!.Id);
        Assert.Equal("Arable", (await lands.GetLandUseCategories()).Single().Name);
        Assert.Equal("Land added", (await lands.AddLand(land)).Message);
        Assert.Equal("Land edited", (await lands.EditLand(1, land)).Message);
        Assert.Equal("Land deleted", (await lands.SoftDeleteLand(1)).Message);
        Assert.Equal("Owners set", (await lands.SetLandOwners(new SetLandOwnersRequest { LandId = 1, Year = 2026, Owners = [new LandOwnerDTO { AuthPersonId = 5 }] })).Message);

        Assert.Equal([
            "GET /api/Lands", "GET /api/Lands/1", "GET /api/Lands/ByCadastralNumber/123%2FA", "GET /api/Lands/UseCategories",
            "POST /api/Lands/AddLand", "POST /api/Lands/EditLand/1", "POST /api/Lands/SoftDeleteLand/1", "POST /api/Lands/SetOwners"], fake.Calls);
        Assert.Contains("\"cadastralNumber\":\"123/A\"", fake.Sent[4].Body);
        Assert.Contains("\"authPersonId\":5", fake.Sent[7].Body);
    }

    /// <summary>
    /// Seven keys, one for each lookup method the theory below runs.
    /// </summary>
    public static TheoryData<string> Lookups => new() { "bank", "account", "company", "cif", "cnp", "land", "cadastral" };

    [Theory]
    [MemberData(nameof(Lookups))]
    public async Task Checked_lookups_read_404_as_null_and_throw_on_other_errors(string lookup)
    {
        var (provider, fake) = Build();
        // Each case wraps one lookup in a Func returning object, so the same two assertions apply
        // whatever the lookup's return type; the default arm covers cadastral.
        Func<Task<object?>> call = lookup switch
        {
            "bank" => async () => await provider.GetRequiredService<IBankService>().GetBankByIban("RO49AAAA"),
            "account" => async () => await provider.GetRequiredService<IBankAccountService>().GetBankAccountById(9),
            "company" => async () => await provider.GetRequiredService<ICompanyService>().GetCompanyById(3),
            "cif" => async () => await provider.GetRequiredService<ICompanyService>().GetCompanyByCif("RO1"),
            "cnp" => async () => await provider.GetRequiredService<IPersonService>().GetPersonByCnp("1900101"),
            "land" => async () => await provider.GetRequiredService<ILandService>().GetLandById(1),
            _ => async () => await provider.GetRequiredService<ILandService>().GetLandByCadastralNumber("123"),
        };
        // The first call gets a 404 and must return null. The second gets a 500 whose body looks
        // like a valid record and must still throw, so the status decides, not the body.
        fake.Reply(HttpStatusCode.NotFound, "{}").Reply(HttpStatusCode.InternalServerError, """{"id":1}""");

        Assert.Null(await call());
        // Invoking call again sends a second request, which takes the 500 reply.
        await Assert.ThrowsAsync<AuthenticatorClientException>(call);
    }
}
