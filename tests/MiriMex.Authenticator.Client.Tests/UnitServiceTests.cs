/*
 * Drives an IUnitService client against the scripted fake from Harness, queueing one canned reply
 * per expected call and then checking both the decoded results and the requests the fake recorded.
 * Replies are paired with calls purely by order, so adding, removing or reordering a call shifts
 * every later reply and every index into fake.Sent. The checks fix route building, escaping of
 * path and query values, the JSON body shape, and how 404, 400 and 500 replies become a null, an
 * error flag or an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using MelviLin.Models.User;
using MiriMex.Authenticator.Client.Exceptions;
using TalviLix.Models.ContextGeneral;
using static MiriMex.Authenticator.Client.Tests.Harness;

namespace MiriMex.Authenticator.Client.Tests;

public class UnitServiceTests
{
    /// <summary>
    /// Empty user handed to every call that asks for the current user; no assertion looks at how it
    /// reaches the request.
    /// </summary>
    private static readonly UserDTO CurrentUser = new();

    [Fact]
    public async Task Units_are_listed_read_added_edited_disabled_and_given_addresses()
    {
        var (units, fake) = Make<IUnitService>();
        // The fourth reply (404) serves GetUnitById(2) and the seventh (400) serves DisableUnit;
        // the AddUnit reply nests its message under unitResponse, and the check below shows the
        // client unwraps it.
        fake.Reply("""[{"id":1,"name":"Town"}]""")
            .Reply("""[{"id":1,"name":"Town","uniqueIdentifier":"town","cif":"RO1","isActive":true}]""")
            .Reply("""{"id":1,"name":"Town"}""")
            .Reply(HttpStatusCode.NotFound, "")
            .Reply("""{"unitResponse":{"message":"Unit added","err":false}}""")
            .Reply("""{"message":"Unit edited"}""")
            .Reply(HttpStatusCode.BadRequest, """{"message":"Unit in use","err":true}""")
            .Reply("""{"id":1,"uniqueIdentifier":"a/b"}""")
            .Reply("""{"message":"Addresses saved"}""");
        var unit = new UnitDTO { Name = "Town", Cif = "RO1" };

        Assert.Equal("Town", (await units.GetAllUnitsNames(CurrentUser)).Single().Name);
        Assert.Equal("RO1", (await units.GetAllUnits(CurrentUser, 1)).Single().Cif);
        Assert.Equal("Town", (await units.GetUnitById(1, CurrentUser, 1)).Name);
        // A 404 with an empty body comes back as null instead of throwing.
        Assert.Null(await units.GetUnitById(2, CurrentUser, 1));
        Assert.Equal("Unit added", (await units.AddUnit(unit, CurrentUser, 1)).Message);
        Assert.Equal("Unit edited", (await units.EditUnit(1, unit, CurrentUser, 1)).Message);
        // A 400 whose body carries message and err is returned as a normal result with Err set,
        // not thrown.
        var disabled = await units.DisableUnit(1, CurrentUser);
        Assert.True(disabled.Err);
        Assert.Equal("Unit in use", disabled.Message);
        Assert.Equal("a/b", (await units.GetUnitByUniqueIdentifier("a/b")).UniqueIdentifier);
        Assert.Equal("Addresses saved", (await units.SyncUnitAddresses(1, [new AddressDTO { Street = "Main" }], CurrentUser)).Message);

        // The unique identifier "a/b" is escaped to a%2Fb, so its slash stays inside one path
        // segment.
        Assert.Equal([
            "GET /api/Unit/GetAllUnitsNames", "GET /api/Unit/GetAllUnits", "GET /api/Unit/1", "GET /api/Unit/2",
            "POST /api/Unit/AddUnit", "PUT /api/Unit/EditUnit/1", "DELETE /api/Unit/DisableUnit/1",
            "GET /api/Unit/get-unique/a%2Fb", "PUT /api/Unit/1/addresses"], fake.Calls);
        // Fifth request (AddUnit): names are camelCase, the unset Id still goes out as 0, and only
        // the other properties that were set appear.
        Assert.Equal("""{"id":0,"name":"Town","cif":"RO1"}""", fake.Sent[4].Body);
        // Ninth request: the address list goes out as a JSON array, with each unset Id again
        // written as 0.
        Assert.Equal("""[{"id":0,"street":"Main"}]""", fake.Sent[8].Body);
    }

    [Fact]
    public async Task Unit_details_localities_and_logo_are_read_by_unit_key()
    {
        // The external key "k 1" goes out as the escaped key=k%201 query on both GetByUnitKey
        // routes but not on the Logo route.
        var (units, fake) = Make<IUnitService>(externalKey: "k 1");
        var png = new ByteArrayContent([137, 80, 78, 71]);
        png.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // The third reply is a full HttpResponseMessage so it can carry binary content with its
        // own image/png content type.
        fake.Reply("""{"unitId":1,"logoVariants":["Default","Dark"]}""")
            .Reply("""[{"id":1,"settlement":"Town","isMain":true}]""")
            .Reply(new HttpResponseMessage(HttpStatusCode.OK) { Content = png });

        Assert.Equal(["Default", "Dark"], (await units.GetUnitDetailsByUnitKey("town")).LogoVariants);
        Assert.True((await units.GetUnitLocalitiesByUnitKey("town")).Single().IsMain);
        // The logo result holds the raw bytes, the content type from the response header and the
        // variant that was asked for.
        var logo = await units.GetUnitLogo("town", "Dark");
        Assert.Equal([137, 80, 78, 71], logo.Content);
        Assert.Equal("image/png", logo.ContentType);
        Assert.Equal("Dark", logo.Variant);

        Assert.Equal([
            "GET /api/UnitDetails/GetByUnitKey/town?key=k%201", "GET /api/UnitLocalities/GetByUnitKey/town?key=k%201",
            "GET /api/UnitDetails/Logo/town?variant=Dark"], fake.Calls);
    }

    [Fact]
    public async Task Logo_sends_a_blank_variant_as_Default_reads_404_and_no_bytes_as_null_and_throws_on_other_errors()
    {
        var (units, fake) = Make<IUnitService>();
        // Replies in order: 404 with no body, 200 with an empty image/png body, then 500 with a
        // text body.
        fake.Reply(HttpStatusCode.NotFound, "")
            .Reply(HttpStatusCode.OK, "", "image/png")
            .Reply(HttpStatusCode.InternalServerError, "boom", "text/plain");

        // A blank variant of " " is sent as variant=Default, as the last assertion checks on the
        // first request.
        Assert.Null(await units.GetUnitLogo("town", " "));
        // With the variant omitted, a 200 reply holding zero bytes also yields null.
        Assert.Null(await units.GetUnitLogo("town"));
        // Any other failure status throws AuthenticatorClientException, which keeps the raw
        // response body.
        var error = await Assert.ThrowsAsync<AuthenticatorClientException>(() => units.GetUnitLogo("town"));
        Assert.Equal("boom", error.ResponseBody);
        Assert.Equal("GET /api/UnitDetails/Logo/town?variant=Default", fake.Sent[0].ToString());
    }
}
