/*
 * Exercises the shared response-reading rules through real client methods: blank and non-JSON
 * bodies, the shapes accepted for collections, pairs, booleans and strings, and how a result
 * detail reports a status with no readable body. Each case queues one reply and checks the value
 * or exception that the chosen method returns.
 */
using System.Net;
using MiriMex.Authenticator.Client.Exceptions;
using TalviLix.Models.User;
using static MiriMex.Authenticator.Client.Tests.Harness;

namespace MiriMex.Authenticator.Client.Tests;

/// <summary>The response readers that every client rests on, through the clients that use them.</summary>
public class ReaderTests
{
    /// <summary>
    /// A whitespace-only 200 reads as no value, so the result is null. An empty 500 or an HTML 200
    /// throws instead, with a message saying which problem was found.
    /// </summary>
    [Theory]
    [InlineData(200, " \n", null)]
    [InlineData(500, "", "the response body is empty")]
    [InlineData(200, "<html>", "the response body is not valid JSON")]
    public async Task A_blank_success_reads_as_nothing_and_an_empty_error_or_non_json_body_throws(int status, string body, string? problem)
    {
        var (papers, fake) = Make<IPaperService>();
        fake.Reply((HttpStatusCode)status, body);

        if (problem is null)
        {
            Assert.Null(await papers.GetPaperById(2));
            return;
        }
        var error = await Assert.ThrowsAsync<AuthenticatorClientException>(() => papers.GetPaperById(2));
        Assert.Contains(problem, error.Message);
    }

    /// <summary>
    /// There are four accepted shapes: a bare array; an object whose Data member holds the array; a
    /// single object read as a one-item list; and JSON null read as an empty list, which joins to
    /// an empty string.
    /// </summary>
    [Theory]
    [InlineData("""[{"id":1},{"id":2}]""", "1,2")]
    [InlineData("""{"Data":[{"id":3}]}""", "3")]
    [InlineData("""{"id":4}""", "4")]
    [InlineData("null", "")]
    public async Task A_collection_is_an_array_a_data_envelope_a_single_object_or_null(string body, string ids)
    {
        var (addresses, fake) = Make<IAddressService>();
        fake.Reply(body);

        Assert.Equal(ids, string.Join(",", (await addresses.GetAllAddresses()).Select(a => a.Id)));
    }

    [Fact]
    public async Task A_pair_that_is_not_an_array_reads_as_nothing()
    {
        var (users, fake) = Make<IUserService>();
        // Authenticate expects an array. A plain object, even one holding id and jwtToken, gives
        // back both halves as null instead of throwing.
        fake.Reply("""{"id":7,"jwtToken":"jwt-1"}""");

        Assert.Equal((null, null), await users.Authenticate(new AuthenticateRequest()));
    }

    /// <summary>
    /// Booleans come from a bare true or false, or from a Msg member in either case whose text ends
    /// in OK, so Not deleted gives false. An error status gives false whatever the body, even HTML
    /// or empty, instead of throwing.
    /// </summary>
    [Theory]
    [InlineData(200, "true", true)]
    [InlineData(200, "false", false)]
    [InlineData(200, """{"Msg":"Deleted OK"}""", true)]
    [InlineData(200, """{"msg":"Not deleted"}""", false)]
    [InlineData(500, "<html>error</html>", false)]
    [InlineData(500, "", false)]
    public async Task A_bool_is_true_false_a_msg_ending_in_OK_and_false_on_an_error_status(int status, string body, bool expected)
    {
        var (reports, fake) = Make<IReportService>();
        fake.Reply((HttpStatusCode)status, body);

        Assert.Equal(expected, await reports.DeleteReport(1));
    }

    /// <summary>
    /// With text/plain the body is taken verbatim, quotes included. With application/json it is
    /// parsed as a JSON string, so its outer quotes go and a JSON null gives null.
    /// </summary>
    [Theory]
    [InlineData("text/plain", "Code \"valid\"", "Code \"valid\"")]
    [InlineData("application/json", "\"Code valid\"", "Code valid")]
    [InlineData("application/json", "null", null)]
    public async Task A_string_is_plain_text_or_a_json_string(string mediaType, string body, string? expected)
    {
        var (users, fake) = Make<IUserService>();
        fake.Reply(HttpStatusCode.OK, body, mediaType);

        Assert.Equal(expected, await users.ValidateChangePasswordCode(new ChangePasswordCode()));
    }

    /// <summary>
    /// Unlike the throwing readers above, a detail reports failure in its fields. An empty 200 is
    /// not an error and says OK. An error status sets Err, and the message joins the status code
    /// and reason phrase with why the body was unreadable, such as HTTP 502 Bad Gateway, the
    /// response body is not valid JSON.
    /// </summary>
    [Theory]
    [InlineData(200, "", false, "OK")]
    [InlineData(500, "", true, "HTTP 500 Internal Server Error, the response body is empty")]
    [InlineData(502, "<html>Bad gateway</html>", true, "HTTP 502 Bad Gateway, the response body is not valid JSON")]
    public async Task A_detail_without_a_readable_body_says_what_the_status_was(int status, string body, bool err, string message)
    {
        var (addresses, fake) = Make<IAddressService>();
        fake.Reply((HttpStatusCode)status, body);

        var detail = await addresses.DeleteAddress(4);

        Assert.Equal(err, detail.Err);
        Assert.Contains(message, detail.Message);
    }
}
