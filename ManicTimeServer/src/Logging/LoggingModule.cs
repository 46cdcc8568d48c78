/*
 * Registers the module itself, so its one ServerLog is reached through it; ServerLog passes info
 * messages straight on to ApplicationLog.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Logging;

public class LoggingModule : Module
{
    public ServerLog Server { get; } = new();

    protected override void Load(ContainerBuilder builder)
    {
        _ = builder.RegisterInstance(this).AsSelf();
    }
}

public class ServerLog
{
    public void Info(string message) => ApplicationLog.WriteInfo(message);
}
