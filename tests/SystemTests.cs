/*
 * Exercises the HTTP command endpoint through Harness.Post and checks each reply's status code and
 * JSON body. Both request shapes are accepted: a bare "command" field, and a "type":"command" plus
 * "action" pair. Malformed bodies get BadRequest with a message, and refused commands get
 * Forbidden.
 */
using System.Net;
using Xunit;

public class SystemTests
{
    [Fact]
    public void SystemCommandsAnswerOverHttp()
    {
        var ping = Harness.Post("api/v1/command", "{\"command\":\"system.ping\"}");
        Assert.Equal(HttpStatusCode.OK, ping.status);
        Assert.True(ping.body.Value<bool>("ok"));
        Assert.True(ping.body["data"].Value<bool>("pong"));

        // The same endpoint also takes the typed form, where the command name sits in "action"
        // instead of "command".
        var info = Harness.Post("api/v1/command", "{\"type\":\"command\",\"action\":\"system.info\"}");
        Assert.Equal(HttpStatusCode.OK, info.status);
        Assert.False(string.IsNullOrEmpty(info.body["data"].Value<string>("appVersion")));

        var policy = Harness.Post("api/v1/command", "{\"command\":\"debug.embeddingPolicy\"}");
        Assert.Equal(HttpStatusCode.OK, policy.status);
        Assert.Equal("sam2.1-hiera-small", policy.body["data"].Value<string>("defaultModelId"));
    }

    [Fact]
    public void BadCommandRequestsAreRefused()
    {
        // An empty body and a truncated object get different messages, so the server checks for
        // emptiness before it parses.
        var empty = Harness.Post("api/v1/command", "");
        Assert.Equal(HttpStatusCode.BadRequest, empty.status);
        Assert.Equal("Empty request body.", empty.body.Value<string>("message"));

        var invalid = Harness.Post("api/v1/command", "{");
        Assert.Equal(HttpStatusCode.BadRequest, invalid.status);
        Assert.Equal("Invalid JSON payload.", invalid.body.Value<string>("message"));

        // An unknown name and a known but refused one get the same Forbidden reply and
        // LICENSE_REQUIRED code, so this test does not tell them apart.
        foreach (var command in new[] { "nope.nope", "mask.create" })
        {
            var denied = Harness.Post("api/v1/command", "{\"command\":\"" + command + "\"}");
            Assert.Equal(HttpStatusCode.Forbidden, denied.status);
            Assert.Equal("LICENSE_REQUIRED", denied.body["data"].Value<string>("errorCode"));
        }
    }
}
