// A stand-in for the Authenticator service, for trying the client on this machine. It is not the
// real service: it keeps everything in memory, has no security beyond what its routes ask for, and
// "sends" PINs and codes by writing them to this console. Every answer is made from what callers
// sent or stored, beside a little seed data (banks, languages, land use categories).
// Start: dotnet run --project stubs/AuthenticatorStandIn --urls http://127.0.0.1:5080

using System.Security;
using System.Security.Cryptography;
using System.Text;
using MelviLin.DTOs.Authentication;
using MelviLin.Models;
using MiriMex.Authenticator.Client.Contracts;
using MiriMex.Authenticator.Client.Lands;
using TalviLix.Models;
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User;
using TalviLix.Models.User.DTOs;

var builder = WebApplication.CreateBuilder(args);
// Request logs would bury the PINs and codes written to the console.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var users = new Store<FullUserDTO>(x => x.Id, (x, id) => x.Id = id);
var units = new Store<UnitDTO>(x => x.Id, (x, id) => x.Id = id);
var persons = new Store<PersonDTO>(x => x.Id, (x, id) => x.Id = id);
var addresses = new Store<AddressDTO>(x => x.Id, (x, id) => x.Id = id);
var companies = new Store<CompanyDTO>(x => x.Id, (x, id) => x.Id = id);
var accounts = new Store<BankAccountDTO>(x => x.Id, (x, id) => x.Id = id);
var papers = new Store<PaperDTO>(x => x.Id, (x, id) => x.Id = id);
var reports = new Store<AuthReportReport>(x => x.Id, (x, id) => x.Id = id);
var lands = new Store<LandDTO>(x => x.Id, (x, id) => x.Id = id);
var owners = new Store<LandOwnerDTO>(x => x.Id, (x, id) => x.Id = id);
var passwords = new Dictionary<int, string>();
var userLanguages = new Dictionary<int, int>();
var sessions = new Dictionary<string, Session>();
var refreshTokens = new Dictionary<string, int>();
var codes = new Dictionary<string, string>();
var unitAddresses = new Dictionary<int, List<AddressDTO>>();
var personAddresses = new Dictionary<int, List<AddressDTO>>();
var personPapers = new HashSet<(int PersonId, int PaperId)>();

List<BankDTO> banks =
[
    new() { Id = 1, Name = "Banca Transilvania", Code = "BTRL" },
    new() { Id = 2, Name = "Banca Comerciala Romana", Code = "RNCB" },
    new() { Id = 3, Name = "BRD Groupe Societe Generale", Code = "BRDE" },
    new() { Id = 4, Name = "ING Bank", Code = "INGB" },
    new() { Id = 5, Name = "Trezoreria Statului", Code = "TREZ" },
];
List<LanguageDTO> languages =
[
    new() { Id = 1, Code = "ro", Name = "Romana" },
    new() { Id = 2, Code = "en", Name = "English" },
    new() { Id = 3, Code = "hu", Name = "Magyar" },
];
List<LandUseCategoryDTO> landUseCategories =
[
    new() { Id = 1, Code = "A", Name = "Arable", IsAgricultural = true, DisplayOrder = 1 },
    new() { Id = 2, Code = "P", Name = "Pasture", IsAgricultural = true, DisplayOrder = 2 },
    new() { Id = 3, Code = "PD", Name = "Forest", IsAgricultural = false, DisplayOrder = 3 },
    new() { Id = 4, Code = "CC", Name = "Built-up yard", IsAgricultural = false, DisplayOrder = 4 },
];

// One request at a time, so the in-memory lists need no locks; every answer carries the api level.
var gate = new SemaphoreSlim(1);
app.Use(async (context, next) =>
{
    context.Response.Headers["X-PELVAVIOAuthenticator-Api-Level"] = "4";
    context.Response.Headers["X-PELVAVIOAuthenticator-Version"] = "stand-in-1.0";
    await gate.WaitAsync();
    try { await next(); }
    finally { gate.Release(); }
});

IResult Detail(string message, int status = 200) => Results.Json(new ResponseDetailDTO(message, status >= 400), statusCode: status);
IResult Pair(object? payload, string message, int status = 200) =>
    Results.Json(new object?[] { payload, new ResponseDetailDTO(message, status >= 400) }, statusCode: status);
IResult Found(object? value) => value is null ? Results.NotFound() : Results.Json(value);
IResult Change<T>(T? item, Action<T> change, Func<T, string> done, string missing) where T : class
{
    if (item is null) return Detail(missing, 404);
    change(item);
    return Detail(done(item));
}
// Route values keep an escaped '/' as %2F, so keys and numbers that may hold one are unescaped.
string Segment(string value) => Uri.UnescapeDataString(value);
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
string Normal(string? code) => (code ?? "").Replace(" ", "").ToUpperInvariant();
string CifKey(string? cif) => Normal(cif) is var c && c.StartsWith("RO") ? c[2..] : Normal(cif);

FullUserDTO? FindUser(string? nameOrEmail) => string.IsNullOrWhiteSpace(nameOrEmail) ? null : users.Items.Find(u =>
    string.Equals(u.UserName, nameOrEmail, StringComparison.OrdinalIgnoreCase) || string.Equals(u.EmailAddress, nameOrEmail, StringComparison.OrdinalIgnoreCase));
UnitDTO? UnitByKey(string key) => units.Items.Find(u => u.UniqueIdentifier == Segment(key));
FullUserDTO? UnitUser(string? nameOrEmail, Func<UnitDTO, bool> isUnit) =>
    FindUser(nameOrEmail) is { } user && units.Find(user.UnitId ?? 0) is { } unit && isUnit(unit) ? user : null;
FullUserDTO? UserByCif(string? nameOrEmail, string? cif) => UnitUser(nameOrEmail, u => CifKey(u.Cif) == CifKey(cif));
BankDTO? BankFor(string? iban) => Normal(iban) is { Length: >= 8 } i ? banks.Find(b => b.Code == i[4..8]) : null;

// A code is "sent" by writing it to this console; it is good for one successful check.
void SendCode(string purpose, FullUserDTO user, string what)
{
    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    codes[$"{purpose}:{user.Id}"] = code;
    Console.WriteLine($"[stand-in mail to {user.EmailAddress ?? user.UserName}] {what}: {code}");
}
bool CodeMatches(string purpose, FullUserDTO? user, string? code) =>
    user is not null && code is not null && codes.GetValueOrDefault($"{purpose}:{user.Id}") == code;
bool UseCode(string purpose, FullUserDTO? user, string? code) => CodeMatches(purpose, user, code) && codes.Remove($"{purpose}:{user!.Id}");

AuthenticateResponse SignIn(FullUserDTO user, int minutes = 60)
{
    var jwt = NewToken();
    var refresh = NewToken();
    sessions[jwt] = new Session(user.Id, DateTime.UtcNow.AddMinutes(minutes));
    refreshTokens[refresh] = user.Id;
    return new AuthenticateResponse { Id = user.Id, UserName = user.UserName, JwtToken = jwt, RefreshToken = refresh };
}
string? BearerToken(HttpContext context) =>
    context.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
FullUserDTO? SessionUser(string? jwt) =>
    jwt is not null && sessions.TryGetValue(jwt, out var s) && s.Expires > DateTime.UtcNow ? users.Find(s.UserId) : null;

// Null when the password is right, else why the sign-in failed.
string? PasswordProblem(FullUserDTO? user, string? userName, string? password) =>
    user is null ? $"No account is named {userName}."
    : user.IsActive == false ? $"The account {user.UserName} is disabled."
    : passwords.GetValueOrDefault(user.Id) is { } stored && stored == password ? null
    : "The password is wrong.";

string? NewUserProblem(string? userName, string? email) =>
    string.IsNullOrWhiteSpace(userName) ? "A user name is needed."
    : FindUser(userName) is not null || FindUser(email) is not null ? $"The user name or e-mail address of {userName} is taken."
    : null;

// ==================== Users ====================
var api = app.MapGroup("/api");
var usersApi = api.MapGroup("/Users");

usersApi.MapPost("/preauthenticate", (PreAuthenticateRequest r) =>
    FindUser(r.UserName) is var user && PasswordProblem(user, r.UserName, r.Password) is { } problem
        ? Pair(null, problem, 401)
        : Pair(new PreAuthenticateResponse { UserId = user!.Id, RequiresTwoFactor = false }, "The password is right."));
usersApi.MapPost("/preauthenticate/result", (PreAuthenticateRequest r) =>
    FindUser(r.UserName) is var user && PasswordProblem(user, r.UserName, r.Password) is { } problem
        ? Detail(problem, 401)
        : Results.Json(new PreAuthenticateResponse { UserId = user!.Id, RequiresTwoFactor = false }));
usersApi.MapPost("/authenticate", (AuthenticateRequest r) =>
    FindUser(r.UserName) is var user && PasswordProblem(user, r.UserName, r.Password) is { } problem
        ? Pair(null, problem, 401)
        : Pair(SignIn(user!), $"Signed in as {user!.UserName}."));
usersApi.MapPost("/authenticate/result", (AuthenticateRequest r) =>
    FindUser(r.UserName) is var user && PasswordProblem(user, r.UserName, r.Password) is { } problem
        ? Detail(problem, 401)
        : Results.Json(SignIn(user!)));
usersApi.MapPost("/refresh", (RefreshRequest r) =>
    r.RefreshToken is not null && refreshTokens.Remove(r.RefreshToken, out var userId) && users.Find(userId) is { } user
        ? Results.Json(SignIn(user, r.ValidJwtMinutes > 0 ? r.ValidJwtMinutes : 60))
        : Detail("The refresh token is not known.", 401));
usersApi.MapPost("/signup", (SignUpRequest r) =>
{
    if (NewUserProblem(r.UserName, r.EmailAddress) is { } problem) return Pair(null, problem, 409);
    if (string.IsNullOrEmpty(r.Password)) return Pair(null, "A password is needed.", 400);
    var user = users.Add(new FullUserDTO { UserName = r.UserName, EmailAddress = r.EmailAddress, IsActive = true });
    passwords[user.Id] = r.Password;
    return Pair(SignIn(user), $"Account {user.UserName} created with id {user.Id}.");
});

IResult AddUser(FullUserDTO user, Func<ResponseDetailDTO, object> envelope)
{
    if (NewUserProblem(user.UserName, user.EmailAddress) is { } problem) return Results.Json(envelope(new(problem, true)), statusCode: 409);
    user.IsActive ??= true;
    users.Add(user);
    return Results.Json(envelope(new($"User {user.UserName} added with id {user.Id}.")));
}
usersApi.MapPost("/AddUser", (FullUserDTO user) => AddUser(user, detail => new { userResponse = detail }));
usersApi.MapPost("/AddUser/result", (FullUserDTO user) => AddUser(user, detail => detail));

usersApi.MapPost("/SendEmailForResetPasswordCode", (StringObject email) =>
{
    if (FindUser(email.Value) is not { EmailAddress: not null } user) return Results.Json($"No account has the e-mail address {email.Value}.", statusCode: 404);
    SendCode("password", user, "Your password change code");
    return Results.Text($"A password change code was sent to {user.EmailAddress}.");
});
usersApi.MapPost("/ValidateChangePasswordCode", (ChangePasswordCode c) =>
    CodeMatches("password", FindUser(c.Email), c.Code)
        ? Results.Json($"The code for {c.Email} is valid.")
        : Results.Json($"The code for {c.Email} is not valid.", statusCode: 400));
usersApi.MapPost("/ResetPassword", (ChangePasswordCode c) =>
{
    if (string.IsNullOrEmpty(c.NewPassword) || FindUser(c.Email) is not { } user || !UseCode("password", user, c.Code))
        return Detail($"The code for {c.Email} is not valid, or no new password was given.", 400);
    passwords[user.Id] = c.NewPassword;
    return Detail($"The password of {user.UserName} was changed.");
});
usersApi.MapPost("/SendEmailForResetPassword", (ResetPasswordRequestDTO r) =>
{
    if (FindUser(r.Email) is not { EmailAddress: not null } user) return Results.Json(false);
    SendCode("password", user, "Your password reset code");
    return Results.Json(true);
});
usersApi.MapPost("/SendEmailForReset2FA", (ResetPasswordRequestDTO r) =>
{
    // The stand-in has no second factor to reset; it only writes the message it would send.
    if (FindUser(r.Email)?.EmailAddress is not { } address) return Results.Json(false);
    Console.WriteLine($"[stand-in mail to {address}] Your two-factor sign-in was reset.");
    return Results.Json(true);
});
usersApi.MapPost("/ChangePasswordMobile", (StringObject password, HttpContext context) =>
{
    if (SessionUser(BearerToken(context)) is not { } user) return Detail("Sign in first: the bearer token is missing or not valid.", 401);
    if (string.IsNullOrEmpty(password.Value)) return Detail("No new password was given.", 400);
    passwords[user.Id] = password.Value;
    return Detail($"The password of {user.UserName} was changed.");
});

IResult StartPin(StartPinLoginDTO r, bool withDetail)
{
    if (UserByCif(r.EmailOrUsername, r.Cif) is not { } user) return Detail($"No user {r.EmailOrUsername} in the unit with CIF {r.Cif}.", 404);
    SendCode("pin", user, $"PIN for {user.UserName}");
    return withDetail ? Detail($"A PIN was sent to {user.EmailAddress ?? user.UserName}.") : Results.Ok();
}
FullUserDTO? PinUser(PinLoginDTO r) => UserByCif(r.EmailOrUsername, r.Cif) is { } user && UseCode("pin", user, r.Pin) ? user : null;
usersApi.MapPost("/StartPinLogin", (StartPinLoginDTO r) => StartPin(r, true));
usersApi.MapPost("/StartPinLogin/result", (StartPinLoginDTO r) => StartPin(r, false));
usersApi.MapPost("/LoginPin", (PinLoginDTO r) =>
    PinUser(r) is { } user ? Pair(SignIn(user), $"Signed in as {user.UserName}.") : Pair(null, "The PIN is wrong or was not asked for.", 401));
usersApi.MapPost("/LoginPin/result", (PinLoginDTO r) =>
    PinUser(r) is { } user ? Results.Json(SignIn(user)) : Detail("The PIN is wrong or was not asked for.", 401));
usersApi.MapPost("/IsTokenValid", (JwtDto r) => Results.Json(SessionUser(r.Jwt) is not null));

usersApi.MapGet("/get-all-users-not-datasource", () => users.Items);
usersApi.MapGet("/GetUsersSimpledList", () => users.Items.Select(u => new KeyValue { Key = u.Id, Value = u.UserName }));
usersApi.MapGet("/GetUsersFullNameList", () => users.Items.Select(u => new KeyValue
{
    Key = u.Id,
    Value = $"{u.FirstName} {u.LastName}".Trim() is { Length: > 0 } name ? name : u.UserName
}));
usersApi.MapGet("/{id:int}", (int id) => Found(users.Find(id)));
usersApi.MapGet("/GetUserLanguage/{userId:int}", (int userId) =>
    Found(users.Find(userId) is null ? null : languages.Find(l => l.Id == userLanguages.GetValueOrDefault(userId, 1))));
usersApi.MapGet("/UserExists/{emailOrUsername}/{cif}", (string emailOrUsername, string cif) =>
    UserByCif(Segment(emailOrUsername), Segment(cif)) is null ? Results.NotFound() : Results.Ok());
usersApi.MapPut("/EditUser/{id:int}", (int id, FullUserDTO user) =>
    users.Replace(id, user) ? Detail($"User {user.UserName} was saved.") : Detail($"No user has the id {id}.", 404));
usersApi.MapPut("/EnableUser/{id:int}", (int id) =>
    Change(users.Find(id), u => u.IsActive = true, u => $"User {u.UserName} was enabled.", $"No user has the id {id}."));
usersApi.MapDelete("/DisableUser/{id:int}", (int id) =>
    Change(users.Find(id), u => u.IsActive = false, u => $"User {u.UserName} was disabled.", $"No user has the id {id}."));
usersApi.MapPut("/ChangeLanguage/{userId:int}/{languageCode}", (int userId, string languageCode) =>
{
    if (users.Find(userId) is not { } user) return Detail($"No user has the id {userId}.", 404);
    if (languages.Find(l => l.Code == languageCode) is not { } language) return Detail($"No language has the code {languageCode}.", 400);
    userLanguages[userId] = language.Id;
    return Detail($"{user.UserName} now uses {language.Name}.");
});
usersApi.MapPut("/LogoutMe", (HttpContext context) =>
    BearerToken(context) is { } jwt && SessionUser(jwt) is { } user && sessions.Remove(jwt)
        ? Detail($"{user.UserName} was signed out.")
        : Detail("Sign in first: the bearer token is missing or not valid.", 401));

// ==================== PIN verification ====================
var authenticationApi = api.MapGroup("/Authentication");
FullUserDTO? UserByUnitKey(string? email, string? unitKey) => UnitUser(email, u => u.UniqueIdentifier == unitKey);
authenticationApi.MapPost("/start-pin-verification", (StartPinVerificationDTO r) =>
{
    if (UserByUnitKey(r.Email, r.UnitKey) is not { } user) return Detail($"No user {r.Email} in the unit {r.UnitKey}.", 404);
    SendCode("verify", user, $"Verification PIN for {user.UserName}");
    return Detail($"A PIN was sent to {r.Email}.");
});
authenticationApi.MapPost("/pin-verification", (PinVerificationDTO r) =>
    Results.Json(UseCode("verify", UserByUnitKey(r.Email, r.UnitKey), r.PinCode)));

// ==================== Units ====================
var unitApi = api.MapGroup("/Unit");
unitApi.MapGet("/GetAllUnitsNames", () => units.Items.Select(u => new UnitNameDTO { Id = u.Id, Name = u.Name }));
unitApi.MapGet("/GetAllUnits", () => units.Items);
unitApi.MapGet("/{id:int}", (int id) => Found(units.Find(id)));
unitApi.MapGet("/get-unique/{uniqueIdentifier}", (string uniqueIdentifier) => Found(UnitByKey(uniqueIdentifier)));
unitApi.MapPost("/AddUnit", (UnitDTO unit) =>
{
    if (string.IsNullOrWhiteSpace(unit.Name)) return Results.Json(new { unitResponse = new ResponseDetailDTO("A unit name is needed.", true) }, statusCode: 400);
    if (string.IsNullOrWhiteSpace(unit.UniqueIdentifier))
        unit.UniqueIdentifier = string.Concat(unit.Name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-'));
    if (units.Items.Any(u => u.UniqueIdentifier == unit.UniqueIdentifier))
        return Results.Json(new { unitResponse = new ResponseDetailDTO($"The key {unit.UniqueIdentifier} is taken.", true) }, statusCode: 409);
    unit.IsActive ??= true;
    units.Add(unit);
    return Results.Json(new { unitResponse = new ResponseDetailDTO($"Unit {unit.Name} added with id {unit.Id} and key {unit.UniqueIdentifier}.") });
});
unitApi.MapPut("/EditUnit/{id:int}", (int id, UnitDTO unit) =>
    units.Replace(id, unit) ? Detail($"Unit {unit.Name} was saved.") : Detail($"No unit has the id {id}.", 404));
unitApi.MapDelete("/DisableUnit/{id:int}", (int id) =>
    Change(units.Find(id), u => u.IsActive = false, u => $"Unit {u.Name} was disabled.", $"No unit has the id {id}."));

// The addresses of a unit or person are kept in the address list too; new ones get an id.
List<AddressDTO> SaveAddresses(List<AddressDTO> list)
{
    foreach (var address in list)
    {
        if (!addresses.Replace(address.Id, address)) addresses.Add(address);
    }
    return list;
}
unitApi.MapPut("/{id:int}/addresses", (int id, List<AddressDTO> list) =>
    units.Find(id) is { } unit
        ? Detail($"{(unitAddresses[id] = SaveAddresses(list)).Count} addresses saved for unit {unit.Name}.")
        : Detail($"No unit has the id {id}.", 404));

api.MapGet("/UnitDetails/GetByUnitKey/{key}", (string key) => Found(UnitByKey(key) is { } unit
    ? new UnitDetailsDTO { Id = unit.Id, UnitId = unit.Id, UseLogoInUi = true, LogoVariants = [UnitLogoVariants.Default, UnitLogoVariants.Dark] }
    : null));
api.MapGet("/UnitDetails/Logo/{key}", (string key, string? variant) =>
{
    var dark = variant == UnitLogoVariants.Dark;
    if (UnitByKey(key) is not { } unit || (!dark && variant is not (null or UnitLogoVariants.Default))) return Results.NotFound();
    var initials = string.Concat((unit.Name ?? "?").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
    var (background, ink) = dark ? ("#1f2933", "#f5f7fa") : ("#f5f7fa", "#1f2933");
    var svg = $"""<svg xmlns="http://www.w3.org/2000/svg" width="64" height="64"><rect width="64" height="64" rx="8" fill="{background}"/><text x="32" y="41" font-family="sans-serif" font-size="24" text-anchor="middle" fill="{ink}">{SecurityElement.Escape(initials)}</text></svg>""";
    return Results.Bytes(Encoding.UTF8.GetBytes(svg), "image/svg+xml");
});
api.MapGet("/UnitLocalities/GetByUnitKey/{key}", (string key) => Found(UnitByKey(key) is { } unit
    ? unitAddresses.GetValueOrDefault(unit.Id, []).GroupBy(a => (a.County, a.Settlement))
        .Select((g, i) => new UnitLocalityDTO { Id = i + 1, County = g.Key.County, Settlement = g.Key.Settlement, IsMain = i == 0 })
    : null));

// ==================== Persons and addresses ====================
var personApi = api.MapGroup("/Person");
personApi.MapGet("/GetAllPersons", () => persons.Items);
personApi.MapGet("/{id:int}", (int id) => Found(persons.Find(id)));
personApi.MapGet("/GetPersonByCnp/{cnp}", (string cnp) => Found(persons.Items.Find(p => p.Cnp == cnp)));
personApi.MapPost("/AddPerson", (PersonDTO person) =>
{
    if (string.IsNullOrWhiteSpace(person.Cnp)) return Detail("A CNP is needed.", 400);
    if (persons.Items.Any(p => p.Cnp == person.Cnp)) return Detail($"A person with the CNP {person.Cnp} exists.", 409);
    person.IsActive ??= true;
    persons.Add(person);
    return Detail($"Person {person.FirstName} {person.LastName} added with id {person.Id}.");
});
personApi.MapPost("/EditPerson/{id:int}", (int id, PersonDTO person) =>
    persons.Replace(id, person) ? Detail($"Person {person.FirstName} {person.LastName} was saved.") : Detail($"No person has the id {id}.", 404));
personApi.MapPost("/{id:int}/addresses", (int id, List<AddressDTO> list) =>
    persons.Find(id) is { } person
        ? Detail($"{(personAddresses[id] = SaveAddresses(list)).Count} addresses saved for {person.FirstName} {person.LastName}.")
        : Detail($"No person has the id {id}.", 404));
personApi.MapPut("/SoftDeletePerson/{id:int}", (int id) =>
    Change(persons.Find(id), p => p.IsActive = false, p => $"Person {p.FirstName} {p.LastName} was disabled.", $"No person has the id {id}."));
personApi.MapDelete("/DeletePerson/{id:int}", (int id) =>
{
    if (!persons.Remove(id)) return Detail($"No person has the id {id}.", 404);
    personAddresses.Remove(id);
    personPapers.RemoveWhere(p => p.PersonId == id);
    return Detail($"Person {id} was deleted.");
});

var addressApi = api.MapGroup("/Address");
addressApi.MapGet("/GetAllAddresses", () => addresses.Items);
addressApi.MapGet("/{id:int}", (int id) => Found(addresses.Find(id)));
addressApi.MapPost("/AddAddress", (AddressDTO address) => Detail($"Address added with id {addresses.Add(address).Id}."));
addressApi.MapPost("/AddAddresses", (List<AddressDTO> list) =>
    Detail($"Addresses added with ids {string.Join(", ", list.Select(a => addresses.Add(a).Id))}."));
addressApi.MapPost("/EditAddress/{id:int}", (int id, AddressDTO address) =>
    addresses.Replace(id, address) ? Detail($"Address {id} was saved.") : Detail($"No address has the id {id}.", 404));
addressApi.MapDelete("/DeleteAddress/{id:int}", (int id) =>
    addresses.Remove(id) ? Detail($"Address {id} was deleted.") : Detail($"No address has the id {id}.", 404));

// ==================== Companies, banks and bank accounts ====================
// The company register is stood in for by the stored companies: a CUI is found when one has it.
AnafCompanyDTO Register(string cui) => companies.Items.Find(c => CifKey(c.Cif) == CifKey(cui)) is { } company
    ? new AnafCompanyDTO { Cui = cui, Found = true, Name = company.Name }
    : new AnafCompanyDTO { Cui = cui, Found = false };
var companyApi = api.MapGroup("/Company");
companyApi.MapGet("/GetAllCompanies", () => new { data = companies.Items });
companyApi.MapGet("/{id:int}", (int id) => Found(companies.Find(id)));
companyApi.MapGet("/GetCompanyByCif/{cif}", (string cif) => Found(companies.Items.Find(c => CifKey(c.Cif) == CifKey(cif))));
companyApi.MapGet("/GetAnafData/{cui}", (string cui) => Register(cui));
companyApi.MapPost("/GetAnafDataBatch", (List<string> cuis) => new { data = cuis.Select(Register) });
companyApi.MapPost("/AddCompany", (CompanyDTO company) =>
{
    if (string.IsNullOrWhiteSpace(company.Cif)) return Detail("A CIF is needed.", 400);
    if (Register(company.Cif).Found) return Detail($"A company with the CIF {company.Cif} exists.", 409);
    company.IsActive ??= true;
    return Detail($"Company {company.Name} added with id {companies.Add(company).Id}.");
});

api.MapGet("/Bank/GetAllBanks", () => banks);
api.MapGet("/Bank/GetBankByIban/{iban}", (string iban) => Found(BankFor(iban)));

var accountApi = api.MapGroup("/BankAccount");
accountApi.MapGet("/GetBankAccountsByCompanyId/{id:int}", (int id) => accounts.Items.Where(a => a.CompanyId == id));
accountApi.MapGet("/GetBankAccountsByPersonId/{id:int}", (int id) => accounts.Items.Where(a => a.PersonId == id));
accountApi.MapGet("/{id:int}", (int id) => Found(accounts.Find(id)));
accountApi.MapPost("/AddBankAccount", (BankAccountDTO account) =>
{
    if (BankFor(account.Iban) is not { } bank) return Detail($"No bank is known for the IBAN {account.Iban}.", 400);
    account.Iban = Normal(account.Iban);
    if (accounts.Items.Any(a => a.Iban == account.Iban)) return Detail($"The account {account.Iban} exists.", 409);
    account.BankId ??= bank.Id;
    return Detail($"Account {account.Iban} at {bank.Name} added with id {accounts.Add(account).Id}.");
});

// ==================== Papers and reports ====================
var paperApi = api.MapGroup("/Paper");
paperApi.MapGet("/{id:int}", (int id) => Found(papers.Find(id)));
paperApi.MapPost("/AddPaper", (PaperDTO paper) => Detail($"Paper {paper.Series} {paper.Number} added with id {papers.Add(paper).Id}."));
paperApi.MapPost("/EditPaper/{id:int}", (int id, PaperDTO paper) =>
    papers.Replace(id, paper) ? Detail($"Paper {id} was saved.") : Detail($"No paper has the id {id}.", 404));
paperApi.MapPost("/AddPersonPaper/{personId:int}/{paperId:int}", (int personId, int paperId) =>
    persons.Find(personId) is null || papers.Find(paperId) is null
        ? Detail($"No person {personId} or no paper {paperId}.", 404)
        : Detail(personPapers.Add((personId, paperId)) ? $"Paper {paperId} given to person {personId}." : $"Person {personId} has paper {paperId} already."));

var reportApi = api.MapGroup("/Reports");
reportApi.MapGet("/getReports", () => reports.Items);
reportApi.MapGet("/getReport/{id:int}", (int id) => Found(reports.Find(id)));
// The stand-in keeps no permissions: every caller may run every report.
reportApi.MapGet("/getReportPermision", () => reports.Items);
reportApi.MapPost("/addReport", (AuthReportReport report) => Results.Json(!string.IsNullOrWhiteSpace(report.Name) && reports.Add(report).Id > 0));
reportApi.MapPut("/editReport", (AuthReportReport report) => Results.Json(reports.Replace(report.Id, report)));
reportApi.MapDelete("/deleteReport/{id:int}", (int id) => Results.Json(reports.Remove(id)));

// ==================== Third parties and the tax module ====================
api.MapPost("/ThirdParty/Resolve", (ThirdPartyResolveRequest r) =>
{
    var code = Normal(r.Code);
    if (code.Length == 0) return Detail("A CNP or a CUI is needed.", 400);
    BankDTO? bank = null;
    if (!string.IsNullOrWhiteSpace(r.Iban) && (bank = BankFor(r.Iban)) is null) return Detail($"No bank is known for the IBAN {r.Iban}.", 400);

    var result = new ThirdPartyResolveResult();
    var names = (r.Name ?? "").Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (code.Length == 13 && code.All(char.IsAsciiDigit))
        result.PersonId = (persons.Items.Find(p => p.Cnp == code)
            ?? persons.Add(new PersonDTO { Cnp = code, FirstName = names.FirstOrDefault(), LastName = names.ElementAtOrDefault(1), IsActive = true })).Id;
    else
        result.CompanyId = (companies.Items.Find(c => CifKey(c.Cif) == CifKey(code))
            ?? companies.Add(new CompanyDTO { Cif = code, Name = r.Name, IsActive = true })).Id;
    if (bank is not null)
        result.BankAccountId = (accounts.Items.Find(a => a.Iban == Normal(r.Iban))
            ?? accounts.Add(new BankAccountDTO { Iban = Normal(r.Iban), BankId = bank.Id, PersonId = result.PersonId, CompanyId = result.CompanyId })).Id;
    return Results.Json(result);
});

// The tax module is set up for every stored unit and knows the payers among the stored persons.
IResult TaxModule(int unitId, string cnp, Func<PersonDTO, object> answer) =>
    units.Find(unitId) is null
        ? Results.Json(new { isConfigured = false, message = $"The tax module is not set up for unit {unitId}." }, statusCode: 409)
        : persons.Items.Find(p => p.Cnp == cnp && (p.UnitId is null || p.UnitId == unitId)) is { } person
            ? Results.Json(answer(person))
            : Results.Json(new { message = $"No payer has the CNP {cnp} in unit {unitId}." }, statusCode: 404);
api.MapGet("/External/taxmodule/{unitId:int}/searchPayer/{cnp}", (int unitId, string cnp, bool concatTaxName = false) =>
    TaxModule(unitId, cnp, p => concatTaxName
        ? new { cnp, name = $"{p.LastName} {p.FirstName}".Trim() }
        : new { cnp, firstName = p.FirstName, lastName = p.LastName }));
api.MapGet("/External/taxmodule/{unitId:int}/payerDeclarations/{cnp}", (int unitId, string cnp) =>
    TaxModule(unitId, cnp, p => new { cnp, name = $"{p.LastName} {p.FirstName}".Trim(), declarations = Array.Empty<object>() }));

// ==================== Lands ====================
var landApi = api.MapGroup("/Lands");
void Complete(LandDTO land)
{
    var category = landUseCategories.Find(c => c.Id == land.LandUseCategoryId);
    (land.LandUseCategoryCode, land.LandUseCategoryName) = (category?.Code, category?.Name);
    land.TotalSurfaceM2 = land.IntravilanSurfaceM2 + land.ExtravilanSurfaceM2;
}
landApi.MapGet("", () => lands.Items);
landApi.MapGet("/{id:int}", (int id) => Found(lands.Find(id)));
landApi.MapGet("/ByCadastralNumber/{number}", (string number) => Found(lands.Items.Find(l => l.CadastralNumber == Segment(number))));
landApi.MapGet("/UseCategories", () => landUseCategories);
landApi.MapPost("/AddLand", (LandDTO land) =>
{
    if (!string.IsNullOrWhiteSpace(land.CadastralNumber) && lands.Items.Any(l => l.CadastralNumber == land.CadastralNumber))
        return Detail($"A land with the cadastral number {land.CadastralNumber} exists.", 409);
    Complete(land);
    (land.CreatedAt, land.Version, land.Owners) = (DateTime.UtcNow, 1, []);
    return Detail($"Land {land.Name} added with id {lands.Add(land).Id}.");
});
landApi.MapPost("/EditLand/{id:int}", (int id, LandDTO land) =>
{
    if (lands.Find(id) is not { } stored) return Detail($"No land has the id {id}.", 404);
    Complete(land);
    (land.CreatedAt, land.UpdatedAt, land.Version, land.Owners) = (stored.CreatedAt, DateTime.UtcNow, stored.Version + 1, stored.Owners);
    lands.Replace(id, land);
    return Detail($"Land {land.Name} was saved (version {land.Version}).");
});
landApi.MapPost("/SoftDeleteLand/{id:int}", (int id) =>
    Change(lands.Find(id), l => l.IsActive = false, l => $"Land {l.Name} was deleted.", $"No land has the id {id}."));
landApi.MapPost("/SetOwners", (SetLandOwnersRequest r) =>
{
    if (lands.Find(r.LandId) is not { } land) return Detail($"No land has the id {r.LandId}.", 404);
    land.Owners.RemoveAll(o => o.Year == r.Year);
    foreach (var owner in r.Owners)
    {
        (owner.LandId, owner.Year) = (land.Id, r.Year);
        owner.OwnerName ??= persons.Find(owner.AuthPersonId ?? 0) is { } p ? $"{p.FirstName} {p.LastName}" : companies.Find(owner.AuthCompanyId ?? 0)?.Name;
        land.Owners.Add(owners.Add(owner));
    }
    return Detail($"{r.Owners.Count} owners set for land {land.Name} in {r.Year}.");
});

app.Run();

record Session(int UserId, DateTime Expires);

/// <summary>One kind of stored record, with ids handed out in order.</summary>
sealed class Store<T>(Func<T, int> getId, Action<T, int> setId) where T : class
{
    private int _lastId;
    public List<T> Items { get; } = [];
    public T? Find(int id) => Items.Find(x => getId(x) == id);
    public T Add(T item)
    {
        setId(item, ++_lastId);
        Items.Add(item);
        return item;
    }
    public bool Replace(int id, T item)
    {
        var index = Items.FindIndex(x => getId(x) == id);
        if (index < 0) return false;
        setId(item, id);
        Items[index] = item;
        return true;
    }
    public bool Remove(int id) => Items.RemoveAll(x => getId(x) == id) > 0;
}
