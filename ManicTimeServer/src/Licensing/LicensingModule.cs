/*
 * Registers the licence provider, data provider and writer with Autofac, each as one instance
 * shared for the container's lifetime.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Licensing;

public class LicensingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        _ = builder.RegisterType<LicenseDataProvider>().SingleInstance();
        _ = builder.RegisterType<LicenseProvider>().SingleInstance();
        _ = builder.RegisterType<LicenseWriter>().SingleInstance();
    }
}
