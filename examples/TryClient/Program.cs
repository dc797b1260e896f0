// Uses the client library as a caller would, against a running Authenticator service such as the
// stand-in in stubs/. The base URL comes from TNTAUTHENTICATOR_BASE_URL:
//   TNTAUTHENTICATOR_BASE_URL=http://127.0.0.1:5080/ dotnet run --project examples/TryClient

using MelviLin.Models.User;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MiriMex.Authenticator.Client;
using MiriMex.Authenticator.Client.DependencyInjection;
using TalviLix.Models.ContextGeneral;
using TalviLix.Models.User;

var services = new ServiceCollection();
// The configuration comes only from environment variables, so the base URL must be set in the
// environment before the run.
services.AddDependency(new ConfigurationBuilder().AddEnvironmentVariables().Build(), sourceApp: "TryClient");
// The using declaration disposes the provider, and the services it built, when the program ends.
using var provider = services.BuildServiceProvider();
var users = provider.GetRequiredService<IUserService>();
var units = provider.GetRequiredService<IUnitService>();
var persons = provider.GetRequiredService<IPersonService>();
// An empty user, with no fields set, is passed as the acting user for the adds below.
var currentUser = new UserDTO();

// A suffix from the clock lets the example run again against the same service.
var run = DateTime.UtcNow.ToString("HHmmss");
var userName = "ana" + run;

// Either half of the returned pair may be null, so each is read with ?. and prints as empty.
var (account, signUp) = await users.SignUp(new SignUpRequest { UserName = userName, EmailAddress = userName + "@example.test", Password = "try-it" });
Console.WriteLine($"Sign-up of {userName}: {signUp?.Message} (user id {account?.Id})");
var (signedIn, signIn) = await users.Authenticate(new AuthenticateRequest { UserName = userName, Password = "try-it" });
// The && means IsTokenValidAsync runs only when a JWT came back; otherwise false is printed
// without a call.
Console.WriteLine($"Sign-in: {signIn?.Message} Token valid: {signedIn?.JwtToken is { } jwt && await users.IsTokenValidAsync(jwt)}");

// At 14:03:07 UTC run is "140307", so the key is "town-140307" and the CIF is "RO140307".
var unitSent = new UnitDTO { Name = "Town Hall " + run, UniqueIdentifier = "town-" + run, Cif = "RO" + run };
Console.WriteLine($"Add unit {unitSent.Name}: {(await units.AddUnit(unitSent, currentUser, 1)).Message}");
// The unit is read back by the key it was sent with, and its Id then links the person.
var unit = await units.GetUnitByUniqueIdentifier(unitSent.UniqueIdentifier);
Console.WriteLine($"Unit read back: id {unit?.Id}, {unit?.Name}, key {unit?.UniqueIdentifier}, CIF {unit?.Cif}");

// UnitId stays null if the unit read failed; the CNP becomes, say, "1900101140307".
var personSent = new PersonDTO { UnitId = unit?.Id, FirstName = "Ana", LastName = "Pop", Cnp = "1900101" + run };
Console.WriteLine($"Add person {personSent.FirstName} {personSent.LastName}: {(await persons.AddPerson(personSent, currentUser)).Message}");
var person = await persons.GetPersonByCnp(personSent.Cnp);
Console.WriteLine($"Person read back: id {person?.Id}, {person?.FirstName} {person?.LastName}, CNP {person?.Cnp}, unit {person?.UnitId}");
