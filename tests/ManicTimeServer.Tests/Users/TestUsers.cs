/*
 * Extension methods on the test server factory that create activated users through the program's
 * own registered services and build HttpClients that send Basic credentials. CreateUserAsync
 * hashes the password, generates two tokens, unlocks and saves the user, and can make it a server
 * Administrator. CreateClient then sends the same username and password on every request.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTimeServer.Tests.Users;

/// <summary>Activated ManicTime users made through the program's own services, and clients that sign in as them.</summary>
public static class TestUsers
{
    public static async Task<ServerUser> CreateUserAsync(this WebApplicationFactory<Program> server, string username, string password, bool administrator = false)
    {
        var services = server.Services;
        var tokens = services.GetRequiredService<TokenGenerator>();
        // The lowercased username is passed as the first string, and the username as given fills
        // the other two. Unlock activates the user with the password hash and two freshly
        // generated tokens.
        var user = ServerUser.CreateNew(UserType.ManicTime, username.ToLowerInvariant(), username, username)
            .Unlock(services.GetRequiredService<PasswordHasher>().HashPassword(password), tokens.Generate(), tokens.Generate());
        // The saved user is used from here on because the role assignment below needs its UserId.
        user = await services.GetRequiredService<IUserDatabase>().SaveAsync(user, CancellationToken.None);
        // Administrators are members of the Administrator role on the server resource.
        if (administrator)
            await services.GetRequiredService<ServerRoleDatabase>()
                .AddServerRoleMemberAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), user.UserId, CancellationToken.None);
        return user;
    }

    public static HttpClient CreateClient(this WebApplicationFactory<Program> server, string username, string password)
        => server.CreateClient().WithBasicCredentials(username, password);

    public static HttpClient WithBasicCredentials(this HttpClient client, string username, string password)
    {
        // The header value is "Basic " followed by the base64 of UTF-8 "username:password". For
        // example, "a:b" becomes "YTpi". It is set on DefaultRequestHeaders, so every request from
        // this client carries it, and the client is changed in place and returned.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        return client;
    }
}
