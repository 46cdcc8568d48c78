using System;
using System.IO;

namespace Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;

/// <summary>Hands out the stores (user database, server roles, …) and services the setup pages work on.</summary>
public interface ISetupDatabaseServiceProvider : IServiceProvider
{
    /// <summary>True once the data folder is ready.</summary>
    bool IsInitialized { get; }
}

public class SetupDatabaseServiceProvider : ISetupDatabaseServiceProvider
{
    private readonly IServiceProvider _serviceProvider;

    public SetupDatabaseServiceProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Only checks that the folder exists. The DataFolder setter creates it, so any assignment
    /// makes this true.
    /// </summary>
    public bool IsInitialized => Directory.Exists(ServerApp.DataFolder);

    /// <summary>
    /// Every lookup goes straight to the wrapped provider, so GetRequiredService on this object
    /// resolves from it.
    /// </summary>
    public object GetService(Type serviceType) => _serviceProvider.GetService(serviceType);
}

/// <summary>Tells the setup pages what a running operation is doing.</summary>
public record LoadingContextChanged(string LoadingText);
