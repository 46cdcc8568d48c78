using System;
using System.Threading;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>A tenant: the data of one user's own server.</summary>
public record Tenant(int UserId);

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

public interface ITenantAccessor
{
    Tenant Tenant { get; }
}

public interface ITenantScopeFactory
{
    /// <summary>Makes the user's tenant the current one until disposed.</summary>
    IDisposable Create(int userId);
}

/// <summary>Multitenancy is off unless the setting multitenancy.enabled is set.</summary>
public class MultitenancySettings : IMultitenancySettings
{
    private readonly GlobalAppSettings _globalAppSettings;

    public MultitenancySettings(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Read from a fresh snapshot on each access, so a change takes effect without a restart.
    /// </summary>
    public bool Enabled => _globalAppSettings.GetSnapshot().Get<bool>("multitenancy.enabled");
}

public class TenantScopeFactory : ITenantAccessor, ITenantScopeFactory
{
    /// <summary>
    /// Static, so all instances share it. The value flows into awaited continuations but not back
    /// out to a caller's context.
    /// </summary>
    private static readonly AsyncLocal<Tenant> Current = new();

    /// <summary>
    /// Null outside any scope.
    /// </summary>
    public Tenant Tenant => Current.Value;

    public IDisposable Create(int userId)
    {
        var previous = Current.Value;
        // The previous tenant is saved so scopes nest. Dispose them in reverse order, or the wrong
        // tenant is restored.
        Current.Value = new Tenant(userId);
        return new Scope(() => Current.Value = previous);
    }

    private sealed class Scope(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
