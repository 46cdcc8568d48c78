using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Plugins.Connections.Forms;

namespace Oblatix.ManicTime.Server.Plugins.Connections;

public enum ConnectionActionType
{
    Open,
    Reload
}

/// <summary>What the web client does after a plug-in's connection call: open Url or reload the connection; Form, when set, is shown.</summary>
public record ConnectionAction(string Id, string Url, ConnectionActionType Type, string Message, ConnectionForm Form);

/// <summary>A plug-in's connection as the server sees it: where its endpoints are and how a user's data is removed.</summary>
public interface IConnectionProvider
{
    ConnectionUrls Urls { get; }

    Task RemoveUserDataAsync(int userId, CancellationToken cancellationToken);
}

/// <summary>
/// One provider per plug-in id. The concurrent dictionary allows calls from several threads.
/// </summary>
public class ConnectionRegistry
{
    private readonly ConcurrentDictionary<string, IConnectionProvider> _providers = new();

    public void Register(string pluginId, IConnectionProvider connectionProvider)
    {
        // Registering an id again replaces its provider.
        _providers[pluginId] = connectionProvider;
    }

    public void Unregister(string pluginId)
    {
        // Unregistering an unknown id does nothing.
        _providers.TryRemove(pluginId, out _);
    }

    /// <summary>
    /// Returns null when no provider is registered for the id.
    /// </summary>
    public IConnectionProvider Get(string pluginId) => _providers.GetValueOrDefault(pluginId);
}

/// <summary>The relative URLs of a plug-in's connection endpoints under ui-api/{pluginRoot}.</summary>
public class ConnectionUrls
{
    private readonly string _pluginRoot;

    public ConnectionUrls(string pluginRoot)
    {
        _pluginRoot = pluginRoot;
    }

    public string Root() => $"ui-api/{_pluginRoot}";

    /// <summary>
    /// For example, pluginRoot "demo" gives "ui-api/demo/callback".
    /// </summary>
    public string RedirectUriEndpoint() => $"{Root()}/callback";

    public string Settings() => $"{Root()}/settings";

    public string Configure() => $"{Root()}/configure";
}
