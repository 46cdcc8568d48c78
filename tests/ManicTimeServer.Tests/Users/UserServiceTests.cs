/*
 * Integration tests of UserService against a server built for each test. xUnit creates one class
 * instance per test, and Dispose tears that server down. Each test calls a UserService method and
 * checks the result in two ways: by reading the databases and stores resolved from the server's
 * services, and by signing in over HTTP against the admin-only setup route. Users that must sign
 * in are added to the Administrators role, so that a refused sign-in (401) stays distinct from a
 * forbidden one (403).
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests.Users;

public class UserServiceTests : IDisposable
{
    /// <summary>
    /// The same role key is used both to add members and to list them in the assertions.
    /// </summary>
    private static readonly ResourceRoleKey Administrators = new(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);
    /// <summary>
    /// On the admin-only route, 204 means the credentials were accepted and the role check passed.
    /// </summary>
    private const HttpStatusCode SignedIn = HttpStatusCode.NoContent;
    private readonly TestServerFactory _server = new();
    private readonly UserService _users;

    public UserServiceTests()
    {
        _users = _server.Services.GetRequiredService<UserService>();
    }

    public void Dispose() => _server.Dispose();

    private T Get<T>() => _server.Services.GetRequiredService<T>();

    /// <summary>
    /// Returns only the status code, so callers compare it against Unauthorized or SignedIn.
    /// </summary>
    private async Task<HttpStatusCode> SignInAsync(string username, string password)
        => (await _server.CreateClient(username, password).GetAsync(SignInTests.Route)).StatusCode;

    [Fact]
    public async Task CreatedUserIsActivatedWithItsLockSecretAndLocked()
    {
        // The user is created with a lock secret and no password. The role is added so that, once
        // unlocked, sign-in yields 204 rather than 403.
        var created = await _users.CreateUserAsync(new ManicTimeUser("ann@example.com", "Ann", lockSecret: "invite"));
        await Get<ServerRoleDatabase>().AddServerRoleMemberAsync(Administrators, created.UserId, default);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync("ann@example.com", ""));

        // A wrong lock secret makes UnlockUserAsync return null.
        Assert.Null(await _users.UnlockUserAsync(new ManicTimeUser("ann@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "guess"), default));
        await _users.UnlockUserAsync(new ManicTimeUser("ann@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "invite"), default);
        Assert.Equal(SignedIn, await SignInAsync("ann@example.com", "pw"));

        // Locking again with a new secret makes the password set during unlock fail.
        await _users.LockUserAsync(new ManicTimeUser("ann@example.com", lockSecret: "again"), default);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync("ann@example.com", "pw"));
    }

    [Fact]
    public async Task PasswordIsForgottenResetAndHardReset()
    {
        await _server.CreateUserAsync("bob@example.com", "old", administrator: true);
        // The password calls below go through the IUserService interface.
        IUserService users = _users;

        // Records the reset secret and the reset date that ResetPasswordAsync checks against.
        await users.ForgetPasswordAsync(new ManicTimeUser("bob@example.com", passwordResetSecret: "reset") { PasswordResetDate = DateTime.Now });
        // A mismatched reset secret returns null.
        Assert.Null(await users.ResetPasswordAsync(new ManicTimeUser("bob@example.com", "Bob", "new", "t", "c", passwordResetSecret: "guess"), default));
        await users.ResetPasswordAsync(new ManicTimeUser("bob@example.com", "Bob", "new", "t", "c", passwordResetSecret: "reset"), default);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync("bob@example.com", "old"));
        Assert.Equal(SignedIn, await SignInAsync("bob@example.com", "new"));

        // A hard reset needs no reset secret.
        await users.ResetPasswordHardAsync(new ManicTimeUser("bob@example.com", "Bob", "hard", "t", "c"), default);
        Assert.Equal(SignedIn, await SignInAsync("bob@example.com", "hard"));
    }

    [Fact]
    public async Task EmailIsChangedAndMailErrorKept()
    {
        var user = await _server.CreateUserAsync("cy@example.com", "pw", administrator: true);
        // Sign-in follows the new address: the old one returns 401 and the new one returns 204.
        await _users.ChangeUserEmailAsync(user.UserId, "cy@example.org", default);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync("cy@example.com", "pw"));
        Assert.Equal(SignedIn, await SignInAsync("cy@example.org", "pw"));

        // A pending user with only a lock secret can still have a mail error stored and read back
        // from the database.
        var pending = await _users.CreateUserAsync(new ManicTimeUser("dee@example.com", lockSecret: "invite"));
        await _users.SetMailErrorAsync(pending.UserId, "Mailbox unavailable", default);
        Assert.Equal("Mailbox unavailable", (await Get<IUserDatabase>().GetUsersAsync(default, pending.UserId)).Single().MailError);
    }

    [Fact]
    public async Task DeletedUsersAreRefusedAndTheirReferencesRemoved()
    {
        var deleted = await _server.CreateUserAsync("eve@example.com", "pw", administrator: true);
        var deactivated = await _server.CreateUserAsync("fay@example.com", "pw", administrator: true);
        var kept = await _server.CreateUserAsync("gil@example.com", "pw", administrator: true);
        var teams = Get<TeamDatabase>();
        // Id 0 is passed for the team. Its three members let the test check that only references
        // to removed users disappear.
        await teams.SaveAsync(new Team(0, "Team", new[] { new TeamMember(deleted.UserId), new TeamMember(deactivated.UserId), new TeamMember(kept.UserId) }), default);
        // The leave record refers to both the deleted user and the kept user. After cleanup the
        // store is expected to be empty.
        await new JsonStore<Leave>("Leaves").UpdateAsync(d => d.Items.Add(new Leave(d.NewId(), deleted.UserId, kept.UserId, DateTime.Today, DateTime.Today, 1)));
        // A user-scoped setting for the deleted user, expected to be gone after cleanup.
        using (var updater = await Get<GlobalAppSettings>().GetUpdaterAsync(new[] { new SettingsScope("User", deleted.UserId.ToString()) }))
        {
            updater.Set("general.language", "de");
            await updater.CommitAsync();
        }

        await ((IUserService)_users).DeleteAsync(deleted.UserId);
        await _users.DeactivateExistingUserAsync(deactivated, default);
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync("eve@example.com", "pw"));
        Assert.Equal(HttpStatusCode.Unauthorized, await SignInAsync("fay@example.com", "pw"));
        // Right after these calls, DeleteAsync has already removed the deleted user from the
        // Administrators role, while the deactivated user is still listed.
        Assert.Equal(new[] { deactivated.UserId, kept.UserId }, await Get<ServerRoleDatabase>().GetServerRoleMembersAsync(Administrators, default));

        // The cleanup removes the deactivated user from the role and the team. It also removes the
        // leave record and the user's setting, and removes both users from the database even when
        // marked-as-deleted users are included.
        await _users.RemoveAllDeletedUserReferencesAsync(default);
        Assert.Equal(new[] { kept.UserId }, await Get<ServerRoleDatabase>().GetServerRoleMembersAsync(Administrators, default));
        Assert.Equal(new[] { kept.UserId }, (await teams.GetAllAsync(default)).Single().Members.Select(m => m.UserId));
        Assert.Empty(await new JsonStore<Leave>("Leaves").GetAllAsync());
        Assert.Null(Get<GlobalAppSettings>().GetSnapshot(new SettingsScope("User", deleted.UserId.ToString())).Get<string>("general.language"));
        Assert.Equal(new[] { kept.UserId }, (await Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true })).Select(u => u.UserId));
        // The kept user can still sign in after the cleanup.
        Assert.Equal(SignedIn, await SignInAsync("gil@example.com", "pw"));
    }

    [Fact]
    public async Task DirectoryUsersAreCreatedOnceAndArchivedBeyondTheSeatLimit()
    {
        var sources = new[] { new WindowsUser(@"DOM\hal", "S-1-5-21-1", "Hal"), new WindowsUser(@"DOM\ivy", "S-1-5-21-2", "Ivy") };
        var created = await _users.GetOrCreateUsersAsync(sources, default);
        // Of the two directory users, the first comes back active and the second archived.
        Assert.Equal(new[] { false, true }, created.Select(u => u.Archived));
        // A second call for the same directory user finds the existing record and does not create
        // one.
        Assert.False((await _users.GetOrCreateUserAsync(sources[0], default)).IsNewlyCreated);
        // A ManicTime user that does not exist throws instead of being created.
        await Assert.ThrowsAsync<UserNotFoundException>(() => _users.GetOrCreateUserAsync(new ManicTimeUser("nobody@example.com"), default));

        // The first user, acting on itself, is not offered Delete.
        var operations = await _users.GetAllowedOperationsAsync(created[0], created[0].UserId);
        Assert.DoesNotContain(ServerUserOperation.Delete, operations);
        // The first user is not offered Unarchive for the archived second user.
        Assert.DoesNotContain(ServerUserOperation.Unarchive, await _users.GetAllowedOperationsAsync(created[1], created[0].UserId));
    }

    [Fact]
    public async Task DuplicateUsernamesAreRenamed()
    {
        var database = Get<IUserDatabase>();
        // Users are saved straight to the database so that duplicate usernames differing only in
        // letter case can exist.
        foreach (var (key, name) in new[] { ("k1", "jo@example.com"), ("k2", "JO@example.com"), ("k3", "Jo@example.com"), ("k4", "kim@example.com") })
            await database.SaveAsync(ServerUser.CreateNew(UserType.ManicTime, key, name, name), default);

        await ((IUserService)_users).RenameDuplicateUsernamesAsync(default);
        Assert.Equal(new[] { "jo@example.com", "JO@example.com_old", "Jo@example.com_old1", "kim@example.com" },
            (await database.GetAllUsersAsync(default)).Select(u => u.Username));
    }

    [Fact]
    public async Task ExpiredPasswordResetsAreRemoved()
    {
        var database = Get<IUserDatabase>();
        // Reset dated two days ago is expected to be cleared. The other, two hours old, is
        // expected to be kept.
        var expired = await database.SaveAsync(ServerUser.CreateNew(UserType.ManicTime, "a", "a", "a").ForgetPassword("s", DateTime.Now.AddDays(-2)), default);
        var recent = await database.SaveAsync(ServerUser.CreateNew(UserType.ManicTime, "b", "b", "b").ForgetPassword("s", DateTime.Now.AddHours(-2)), default);

        await _users.RemoveAllExpiredPasswordResetsAsync(default);
        var users = await database.GetUsersAsync(default, expired.UserId, recent.UserId);
        // Results follow the requested id order: the expired user's secret is null and the recent
        // one still holds "s".
        Assert.Equal(new[] { null, "s" }, users.Select(u => u.PasswordResetSecret));
    }
}
