/*
 * Registers the screenshot services with Autofac. Databases and services are single instances
 * shared by all requests. ScreenshotsControllerHelper is created anew on each resolution, as
 * Autofac does by default.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Screenshots.Storage;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        _ = builder.RegisterType<ScreenshotsDatabase>().SingleInstance();
        _ = builder.RegisterType<ScreenshotStorageService>().SingleInstance();
        _ = builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        _ = builder.RegisterType<ScreenshotCaptureFileService>().SingleInstance();
        _ = builder.RegisterType<ScreenshotsControllerHelper>();
    }
}
