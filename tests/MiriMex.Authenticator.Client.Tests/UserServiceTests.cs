/*
 * Exercises the IUserService and IAuthenticationService clients through the Harness fake, queueing
 * replies in call order, then checking results, the method and path list in fake.Calls, and the
 * request bodies in fake.Sent. The tests pin down several reply shapes: a two-element JSON array
 * split into an account and a detail tuple, messages that are bare or nested under a wrapper, bare
 * true or false bodies, and text/plain strings. Methods ending in Result use routes with a /result
 * suffix and report failures through Error.Code, which holds the HTTP status as text, instead of
 * returning null or throwing.
 */
using System.Net;
using MelviLin.Models.User;
using TalviLix.Models.User;
using static MiriMex.Authenticator.Client.Tests.Harness;

namespace MiriMex.Authenticator.Client.Tests;

public class UserServiceTests
{
    private static readonly UserDTO CurrentUser = new();

    [Fact]
    public async Task Sign_up_sign_in_refresh_check_and_log_out()
    {
        var (users, fake) = Make<IUserService>();
        // Element 0 becomes the account and element 1 the message detail; the same reply is queued
        // twice, for SignUp and for Authenticate.
        const string signedIn = """[{"id":7,"userName":"ana","jwtToken":"jwt-1","refreshToken":"ref-1"},{"message":"Welcome","err":false}]""";
        fake.Reply(signedIn).Reply(signedIn)
            .Reply("""{"userId":7,"requiresTwoFactor":true}""")
            .Reply(HttpStatusCode.Unauthorized, """{"message":"Wrong password","err":true}""")
            .Reply("""{"id":7,"jwtToken":"jwt-2","refreshToken":"ref-2"}""")
            .Reply("true")
            .Reply(OK);

        var (account, detail) = await users.SignUp(new SignUpRequest { UserName = "ana", EmailAddress = "ana@x.ro", Password = "pw" });
        Assert.Equal("jwt-1", account!.JwtToken);
        Assert.Equal("Welcome", detail!.Message);
        var (signedInAccount, _) = await users.Authenticate(new AuthenticateRequest { UserName = "ana", Password = "pw" });
        Assert.Equal("ref-1", signedInAccount!.RefreshToken);
        // The pre-authentication result exposes RequiresTwoFactor from the reply through Value.
        var pre = await users.PreAuthenticateResult(new PreAuthenticateRequest { UserName = "ana", Password = "pw" }, CurrentUser);
        Assert.True(pre.IsSuccess && pre.Value.RequiresTwoFactor);
        var failed = await users.AuthenticateResult(new AuthenticateRequest { UserName = "ana", Password = "bad" });
        Assert.False(failed.IsSuccess);
        // The 401 reply does not throw; it becomes a failed result with Code "401".
        Assert.Equal("401", failed.Error!.Code);
        // The "localhost" argument does not appear in the refresh body checked below, which
        // carries only the token, install id and minutes.
        Assert.Equal("jwt-2", (await users.RefreshToken("ref-1", "localhost", "install-1", 30)).Value.JwtToken);
        // A bare true body is read as the boolean answer; the token is sent wrapped as
        // {"jwt":...}.
        Assert.True(await users.IsTokenValidAsync("jwt-2"));
        // LogoutMe is a PUT, and a plain OK reply counts as true.
        Assert.True(await users.LogoutMeAsync());

        Assert.Equal([
            "POST /api/Users/signup", "POST /api/Users/authenticate", "POST /api/Users/preauthenticate/result",
            "POST /api/Users/authenticate/result", "POST /api/Users/refresh", "POST /api/Users/IsTokenValid", "PUT /api/Users/LogoutMe"], fake.Calls);
        Assert.Equal("""{"userName":"ana","emailAddress":"ana@x.ro","password":"pw"}""", fake.Sent[0].Body);
        Assert.Equal("""{"refreshToken":"ref-1","installId":"install-1","validJwtMinutes":30}""", fake.Sent[4].Body);
        Assert.Equal("""{"jwt":"jwt-2"}""", fake.Sent[5].Body);
    }

    [Fact]
    public async Task Pin_login_starts_completes_and_checks_the_user()
    {
        var (users, fake) = Make<IUserService>();
        // The third reply (400) serves StartPinLoginAsyncResult and the fifth (404 with {}) serves
        // the existence check.
        fake.Reply("""{"message":"PIN sent"}""")
            .Reply("""[{"id":7,"jwtToken":"jwt-pin"},{"message":"OK"}]""")
            .Reply(HttpStatusCode.BadRequest, """{"message":"Unknown user"}""")
            .Reply("""{"id":7,"jwtToken":"jwt-pin"}""")
            .Reply(HttpStatusCode.NotFound, "{}");

        Assert.Equal("PIN sent", (await users.StartPinLoginAsync("ana", "RO1")).Message);
        // LoginPin returns the same account-and-detail array shape as sign-in, split into a tuple.
        var (account, _) = await users.LoginPinAsync("ana", "RO1", "1234");
        Assert.Equal("jwt-pin", account!.JwtToken);
        // The Result variant reports the 400 as Code "400" instead of throwing.
        Assert.Equal("400", (await users.StartPinLoginAsyncResult("bob", "RO1")).Error!.Code);
        Assert.Equal("jwt-pin", (await users.LoginPinAsyncResult("ana", "RO1", "1234")).Value.JwtToken);
        // Both path values are escaped: "/" to %2F, "@" to %40 and the space to %20; a 404 makes
        // the result unsuccessful.
        Assert.False((await users.UserWithEmailOrUsernameExists("a/b@x.ro", "RO 1")).IsSuccess);

        Assert.Equal([
            "POST /api/Users/StartPinLogin", "POST /api/Users/LoginPin", "POST /api/Users/StartPinLogin/result",
            "POST /api/Users/LoginPin/result", "GET /api/Users/UserExists/a%2Fb%40x.ro/RO%201"], fake.Calls);
        Assert.Equal("""{"emailOrUsername":"ana","cif":"RO1"}""", fake.Sent[0].Body);
        // LoginPin sends the StartPinLogin body shape with the pin added.
        Assert.Equal("""{"emailOrUsername":"ana","cif":"RO1","pin":"1234"}""", fake.Sent[1].Body);
    }

    [Fact]
    public async Task Pin_verification_starts_and_reads_the_verdict()
    {
        var (authentication, fake) = Make<IAuthenticationService>();
        // The first reply is a plain OK for starting verification; the next two are bare booleans
        // for the two PIN checks.
        fake.Reply(OK).Reply("false").Reply("true");

        Assert.True((await authentication.StartPinVerificationAsync("ana@x.ro", "town")).IsSuccess);
        // A wrong PIN is not an error: the call succeeds and Value carries false from the body.
        var wrong = await authentication.VerifyPinAsync("ana@x.ro", "town", "0000");
        Assert.True(wrong.IsSuccess);
        Assert.False(wrong.Value);
        Assert.True((await authentication.VerifyPinAsync("ana@x.ro", "town", "1234")).Value);

        // Index 2 is the correct-PIN request, because index 1 is the wrong-PIN one.
        Assert.Equal("POST /api/Authentication/start-pin-verification", fake.Sent[0].ToString());
        Assert.Equal("POST /api/Authentication/pin-verification", fake.Sent[2].ToString());
        Assert.Equal("""{"email":"ana@x.ro","unitKey":"town"}""", fake.Sent[0].Body);
        Assert.Equal("""{"email":"ana@x.ro","unitKey":"town","pinCode":"1234"}""", fake.Sent[2].Body);
    }

    [Fact]
    public async Task Password_reset_and_change()
    {
        var (users, fake) = Make<IUserService>();
        // The first reply is text/plain and is returned as raw text; the second is a JSON string
        // whose quotes are removed when read.
        fake.Reply(OK, "Code sent", "text/plain")
            .Reply("\"Code valid\"")
            .Reply("""{"message":"Password reset"}""")
            .Reply(OK)
            .Reply("""{"msg":"Email sent OK"}""")
            .Reply("false");
        var code = new ChangePasswordCode { Email = "ana@x.ro", Code = "123456", NewPassword = "new" };
        var reset = new ResetPasswordRequestDTO { Email = "ana@x.ro" };

        // The email is posted wrapped as {"value":...} to SendEmailForResetPasswordCode.
        Assert.Equal("Code sent", await users.GenerateChangePasswordCode("ana@x.ro"));
        Assert.Equal("Code valid", await users.ValidateChangePasswordCode(code));
        Assert.Equal("Password reset", (await users.ResetPassword(code, CurrentUser)).Message);
        // Only the new password, wrapped as {"value":"new"}, is checked in the body; the user id 7
        // shows in neither the route nor that body.
        Assert.True(await users.UpdateUserPassword(7, "new"));
        // The test expects true from the {"msg":...} reply and false from the bare false body of
        // the 2FA reset.
        Assert.True(await users.SendEmailForResetPassword(reset, CurrentUser));
        Assert.False(await users.SendEmailForReset2FAAsync(reset, CurrentUser));

        Assert.Equal([
            "POST /api/Users/SendEmailForResetPasswordCode", "POST /api/Users/ValidateChangePasswordCode", "POST /api/Users/ResetPassword",
            "POST /api/Users/ChangePasswordMobile", "POST /api/Users/SendEmailForResetPassword", "POST /api/Users/SendEmailForReset2FA"], fake.Calls);
        Assert.Equal("""{"value":"ana@x.ro"}""", fake.Sent[0].Body);
        Assert.Equal("""{"email":"ana@x.ro","code":"123456","newPassword":"new"}""", fake.Sent[2].Body);
        Assert.Equal("""{"value":"new"}""", fake.Sent[3].Body);
        Assert.Equal("""{"email":"ana@x.ro"}""", fake.Sent[5].Body);
    }

    [Fact]
    public async Task Users_are_listed_read_added_edited_disabled_and_enabled()
    {
        var (users, fake) = Make<IUserService>();
        // GetUsersFullNameList's reply nests its pairs under data, AddUser's nests its message
        // under userResponse, and AddUserResult gets a 409.
        fake.Reply("""[{"id":7,"userName":"ana","isActive":true}]""")
            .Reply("""[{"key":7,"value":"ana"}]""")
            .Reply("""{"data":[{"key":7,"value":"Ana Pop"}]}""")
            .Reply("""{"id":7,"userName":"ana"}""")
            .Reply(HttpStatusCode.NotFound, "")
            .Reply("""{"userResponse":{"message":"User added","err":false}}""")
            .Reply(HttpStatusCode.Conflict, """{"message":"User exists","err":true}""")
            .Reply("""{"message":"User edited"}""")
            .Reply("""{"message":"User disabled"}""")
            .Reply("""{"message":"User enabled"}""");
        var user = new FullUserDTO { UserName = "ana", EmailAddress = "ana@x.ro" };

        Assert.Equal("ana", (await users.GetAllUsers(CurrentUser, 1)).Single().UserName);
        Assert.Equal("ana", (await users.GetUsersSimpledList(1)).Single().Value);
        Assert.Equal("Ana Pop", (await users.GetUsersFullNameList(1)).Single().Value);
        Assert.Equal("ana", (await users.GetUserById(7, CurrentUser)).UserName);
        // A 404 for an unknown id gives null.
        Assert.Null(await users.GetUserById(8, CurrentUser));
        Assert.Equal("User added", (await users.AddUser(user, CurrentUser, 1)).Message);
        var exists = await users.AddUserResult(user, CurrentUser, 1);
        // The 409 conflict surfaces as Code "409" on the Result variant.
        Assert.Equal("409", exists.Error!.Code);
        Assert.Equal("User edited", (await users.EditUser(7, user, CurrentUser)).Message);
        Assert.Equal("User disabled", (await users.DisableUser(7, CurrentUser)).Message);
        Assert.Equal("User enabled", (await users.EnableUser(7, CurrentUser)).Message);

        Assert.Equal([
            "GET /api/Users/get-all-users-not-datasource", "GET /api/Users/GetUsersSimpledList", "GET /api/Users/GetUsersFullNameList",
            "GET /api/Users/7", "GET /api/Users/8", "POST /api/Users/AddUser", "POST /api/Users/AddUser/result",
            "PUT /api/Users/EditUser/7", "DELETE /api/Users/DisableUser/7", "PUT /api/Users/EnableUser/7"], fake.Calls);
        // Sixth request (AddUser): camelCase names, Id written as 0, and only the properties that
        // were set.
        Assert.Equal("""{"id":0,"userName":"ana","emailAddress":"ana@x.ro"}""", fake.Sent[5].Body);
    }

    [Fact]
    public async Task User_language_is_changed_and_read()
    {
        var (users, fake) = Make<IUserService>();
        // The second reply serves GetUserLanguageAsync and the third serves
        // GetUserLanguageIdAsync.
        fake.Reply("""{"message":"Language changed"}""")
            .Reply("""{"id":2,"code":"ro","name":"Romanian"}""")
            .Reply("""{"id":2,"code":"ro"}""");

        // The language code "ro RO" is escaped into the path as ro%20RO.
        Assert.Equal("Language changed", (await users.ChangeUserLanguageAsync(7, "ro RO", CurrentUser)).Message);
        Assert.Equal("Romanian", (await users.GetUserLanguageAsync(7, CurrentUser)).Name);
        // The id is taken from the same GetUserLanguage route that the full language call uses, so
        // both calls appear in the list.
        Assert.Equal(2, await users.GetUserLanguageIdAsync(7));

        Assert.Equal(["PUT /api/Users/ChangeLanguage/7/ro%20RO", "GET /api/Users/GetUserLanguage/7", "GET /api/Users/GetUserLanguage/7"], fake.Calls);
    }
}
