/*
 * Wraps a ServerUser in a UserContext and turns that context into a tenant scope. The factory
 * builds the context synchronously and returns it as a completed task. The scope factory opens a
 * tenant scope for the user, which stays current until the returned object is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>The user whose tenant a background job works in.</summary>
public record UserContext(ServerUser User);

public class UserContextFactory
{
    public Task<UserContext> CreateAsync(ServerUser user, CancellationToken cancellationToken) => Task.FromResult(new UserContext(user));
}

public interface IUserContextScopeFactory
{
    /// <summary>Makes the user's tenant the current one until disposed.</summary>
    IDisposable Create(UserContext userContext);
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
    private readonly ITenantScopeFactory _tenantScopeFactory;

    public UserContextScopeFactory(ITenantScopeFactory tenantScopeFactory)
    {
        _tenantScopeFactory = tenantScopeFactory;
    }

    /// <summary>
    /// The user's UserId is passed as the tenant identifier.
    /// </summary>
    public IDisposable Create(UserContext userContext) => _tenantScopeFactory.Create(userContext.User.UserId);
}
