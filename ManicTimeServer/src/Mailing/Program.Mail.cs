/*
 * Runs the scheduled mail reports in the background. The loop starts once the application has
 * started and is stopped when it begins stopping. On each MailReportsInterval tick it opens a new
 * Autofac lifetime scope, resolves a Mailer there and sends the mails. An error is logged and the
 * loop waits for the next tick.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

public partial class Program
{
    /// <summary>How often the scheduled mail reports are looked at.</summary>
    public static readonly TimeSpan MailReportsInterval = TimeSpan.FromMinutes(5);

    static partial void StartBackgroundJobs(WebApplication app)
    {
        var container = app.Services.GetAutofacRoot();
        var startupServiceController = container.Resolve<StartupServiceController>();
        app.Lifetime.ApplicationStarted.Register(() => startupServiceController.Start(stopping => SendMailReportsAsync(container, stopping)));
        // Shutdown waits on the stop call, and 10 seconds is given as its timeout.
        app.Lifetime.ApplicationStopping.Register(() => startupServiceController.StopAllServicesAsync(TimeSpan.FromSeconds(10)).Wait());
    }

    private static async Task SendMailReportsAsync(ILifetimeScope container, CancellationToken stopping)
    {
        var logger = container.Resolve<ILogger<Mailer>>();
        // The first tick comes only after one whole interval, so no mail goes out in the first
        // five minutes.
        using var timer = new PeriodicTimer(MailReportsInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stopping).ConfigureAwait(false))
            {
                try
                {
                    // A new scope per tick means the Mailer and the services it pulls in are
                    // disposed after each run.
                    await using var scope = container.BeginLifetimeScope();
                    await scope.Resolve<Mailer>().SendMailsAsync(stopping).ConfigureAwait(false);
                }
                catch (Exception e) when (!stopping.IsCancellationRequested)
                {
                    logger.LogError(e, "Error sending the scheduled mail reports.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
