/*
 * Integration test that signs in over HTTP with Basic credentials against the admin-only setup
 * route and reads the status code: 204 for an administrator, 403 for a plain user, and 401 for a
 * wrong password or no credentials. It then sets the global demo flag to change what checkUser
 * returns. Finally it locks the administrator, then archives it, and checks that sign-in is
 * refused after each step.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests.Users;

public class SignInTests
{
    /// <summary>A route that asserts an operation only administrators have (Operation.CreateSetup).</summary>
    public const string Route = "ui-api/setup";

    [Fact]
    public async Task BasicCredentialsSignInAndRolesAuthorize()
    {
        using var server = new TestServerFactory();
        // The returned user is kept so that it can later be locked and archived and saved back.
        var adminUser = await server.CreateUserAsync("admin@example.com", "secret", administrator: true);
        await server.CreateUserAsync("user@example.com", "pass");

        Assert.Equal(HttpStatusCode.NoContent, (await server.CreateClient("admin@example.com", "secret").GetAsync(Route)).StatusCode);
        // A valid sign-in without the administrator role is Forbidden, not Unauthorized, so the
        // two outcomes can be told apart.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.CreateClient("user@example.com", "pass").GetAsync(Route)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient("admin@example.com", "wrong").GetAsync(Route)).StatusCode);
        // A client with no Authorization header gets the same 401 as a wrong password.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync(Route)).StatusCode);

        // ModifyNotAllowed only in demo mode: checkUser then accepts any client user (ClientValidStatus.Success = 0, Invalid = 1).
        var admin = server.CreateClient("admin@example.com", "secret");
        Assert.Equal("1", await admin.GetStringAsync(Route + "/checkUser?clientUsername="));
        // The updater writes to the global scope, so the change affects every later request,
        // including those from the admin client created before it.
        using (var updater = await server.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("demo.enabled", true);
            await updater.CommitAsync();
        }
        Assert.Equal("0", await admin.GetStringAsync(Route + "/checkUser?clientUsername="));

        var users = server.Services.GetRequiredService<IUserDatabase>();
        // Saving a locked copy makes the correct password fail with 401.
        await users.SaveAsync(adminUser.Lock("secret-of-activation"), CancellationToken.None);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient("admin@example.com", "secret").GetAsync(Route)).StatusCode);
        // Archive is called on the same adminUser value. Saving it must also make sign-in return
        // 401.
        await users.SaveAsync(adminUser.Archive(), CancellationToken.None);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient("admin@example.com", "secret").GetAsync(Route)).StatusCode);
    }
}
