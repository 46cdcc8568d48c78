/*
 * Starts the server in memory on a fresh data folder, asks for a route that does not exist, and
 * checks the 404 answer and the logged request line with its path and status. Parallel test runs
 * are turned off for the whole assembly.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManicTimeServer.Tests;

public class ServerHostTests
{
    [Fact]
    public async Task ServerAnswersAndProfilesRequests()
    {
        using var server = new TestServerFactory();
        var response = await server.CreateClient().GetAsync("/no-such-route");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains(server.Logs, l => l.Contains("HttpRequest") && l.Contains("/no-such-route") && l.Contains("StatusCode=404"));
    }
}
