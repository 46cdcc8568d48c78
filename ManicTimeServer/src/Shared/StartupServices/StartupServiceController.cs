using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>Runs the process's long-running services, such as the server's background jobs, and stops them together.</summary>
public class StartupServiceController
{
    private readonly CancellationTokenSource _stopping = new();
    private readonly List<Task> _services = new();

    /// <summary>Runs the service until it ends or the services are stopped (its token is cancelled).</summary>
    public void Start(Func<CancellationToken, Task> service)
    {
        lock (_services)
            _services.Add(Task.Run(() => service(_stopping.Token)));
    }

    public async Task StopAllServicesAsync(TimeSpan timeout)
    {
        Task[] services;
        lock (_services)
            services = _services.ToArray();

        _stopping.Cancel();
        try
        {
            await Task.WhenAll(services).WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
    }
}
