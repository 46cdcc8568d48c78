/*
 * Builds the web host in one of two modes, chosen by a "setup" argument. Setup mode registers only
 * the setup services and pipeline. Server mode adds MVC controllers with profiling and exception
 * filters, authorization, sign-in and plug-ins. Both modes share the data folder from
 * configuration, the listening URL from the settings file, and an Autofac container fed by the
 * modules of this assembly. After the build, the Autofac root and the logger factory are put in
 * static holders so code outside dependency injection can reach them. In server mode, plug-ins
 * load and background jobs start only after the pipeline is set up.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Profiling;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// ManicTimeServer runs the server; "ManicTimeServer setup" runs the setup UI. Both listen on the URL of the settings.
/// </summary>
public partial class Program
{
    public const string SetupArgument = "setup";

    public static Task Main(string[] args) => Build(args).RunAsync();

    public static bool IsSetup { get; private set; }

    public static WebApplication Build(string[] args)
    {
        // IsSetup is set before anything below reads it. The match ignores case, so "SETUP" also
        // selects setup mode.
        IsSetup = args.Contains(SetupArgument, StringComparer.OrdinalIgnoreCase);
        // The setup argument is removed, so only the remaining arguments reach the builder's
        // command-line configuration.
        var builder = WebApplication.CreateBuilder(args.Where(a => !a.Equals(SetupArgument, StringComparison.OrdinalIgnoreCase)).ToArray());
        // The ServerApp setter resolves this to a full path and creates the folder. It runs before
        // the settings snapshot below is read. Without a DataFolder value, the relative folder
        // "Data" is used.
        ServerApp.DataFolder = builder.Configuration["DataFolder"] ?? "Data";
        // The URL is read once, at build time, so a changed URL setting takes effect on the next
        // start.
        builder.WebHost.UseUrls(new WebHostConfiguration(new SettingsFileUpdater().GetSnapshot()).Url);
        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
        // Every Autofac module in this assembly, such as ScreenshotsModule, is loaded into the
        // container.
        builder.Host.ConfigureContainer<ContainerBuilder>(containerBuilder => containerBuilder.RegisterAssemblyModules(typeof(Program).Assembly));
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddHttpClient();

        if (IsSetup)
            ConfigureSetupServices(builder);
        else
        {
            builder.Services.AddControllersWithViews(options =>
                {
                    options.Filters.Add<ActionProfilerFilter>();
                    options.Filters.Add<ExceptionStatusFilter>();
                })
                .AddNewtonsoftJson();
            builder.Services.AddAuthorization();
            ConfigureSignIn(builder);
            ConfigurePluginServices(builder);
        }

        var app = builder.Build();
        // Stored only after Build, because the root scope exists only then.
        ServerApp.Container = app.Services.GetAutofacRoot();
        ApplicationLog.LoggerFactory = app.Services.GetRequiredService<ILoggerFactory>();

        if (IsSetup)
            ConfigureSetupApp(app);
        else
        {
            // Added first so the profiler wraps every later middleware and the controllers.
            app.UseMiddleware<RequestProfilerMiddleware>();
            UsePluginFiles(app);
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            // Runs after the controllers are mapped, on the built application.
            LoadPlugins(app);
            StartBackgroundJobs(app);
        }

        return app;
    }

    /// <summary>The setup UI's services and pages.</summary>
    static partial void ConfigureSetupServices(WebApplicationBuilder builder);

    static partial void ConfigureSetupApp(WebApplication app);

    /// <summary>The server's sign-in scheme.</summary>
    static partial void ConfigureSignIn(WebApplicationBuilder builder);

    static partial void ConfigurePluginServices(WebApplicationBuilder builder);

    /// <summary>The plug-ins' static files, served before authentication.</summary>
    static partial void UsePluginFiles(WebApplication app);

    /// <summary>Loads the installed plug-ins once the server's pipeline is built.</summary>
    static partial void LoadPlugins(WebApplication app);

    /// <summary>The server's background jobs, such as the scheduled mail reports.</summary>
    static partial void StartBackgroundJobs(WebApplication app);
}
