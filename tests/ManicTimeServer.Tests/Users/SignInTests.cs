using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Oblatix.ManicTime.Server;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests.Users;

[Route("ui-api/test/sign-in")]
public class SignInProbeController(IUserAccessor userAccessor, IAuthorizationTokenAccessor tokenAccessor) : Controller
{
    [Authorize, HttpGet]
    public string Get(Operation operation)
    {
        tokenAccessor.Token.AssertAuthorized(operation);
        return userAccessor.User.Username;
    }
}

public class SignInTests
{
    public const string Route = "ui-api/test/sign-in?operation=EditSettings";

    /// <summary>The server with a route that signs in and asserts the operation it is given.</summary>
    public static WebApplicationFactory<Program> WithProbe(TestServerFactory factory)
        => factory.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddControllers().AddApplicationPart(typeof(SignInTests).Assembly)));

    [Fact]
    public async Task BasicCredentialsSignInAndRolesAuthorize()
    {
        using var factory = new TestServerFactory();
        var server = WithProbe(factory);
        var admin = await server.CreateUserAsync("admin@example.com", "secret", administrator: true);
        await server.CreateUserAsync("user@example.com", "pass");
        const string route = Route;

        var allowed = await server.CreateClient("admin@example.com", "secret").GetAsync(route);
        Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
        Assert.Equal("admin@example.com", await allowed.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, (await server.CreateClient("user@example.com", "pass").GetAsync(route)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.CreateClient("admin@example.com", "secret").GetAsync("ui-api/test/sign-in?operation=ModifyNotAllowed")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient("admin@example.com", "wrong").GetAsync(route)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync(route)).StatusCode);

        var users = server.Services.GetRequiredService<IUserDatabase>();
        await users.SaveAsync(admin.Lock("secret-of-activation"), CancellationToken.None);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient("admin@example.com", "secret").GetAsync(route)).StatusCode);
        await users.SaveAsync(admin.Archive(), CancellationToken.None);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient("admin@example.com", "secret").GetAsync(route)).StatusCode);
    }
}
