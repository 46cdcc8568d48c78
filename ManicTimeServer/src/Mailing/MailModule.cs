/*
 * Registers the mail services with Autofac, with the analytics, report, range and user-context
 * services that report mails need. None is given a lifetime, so each resolve gets a new instance.
 * SmtpMailSender is exposed only as IMailSender and UserContextScopeFactory only as
 * IUserContextScopeFactory, so neither can be resolved by its own type.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

namespace Oblatix.ManicTime.Server.Mailing;

public class MailModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        _ = builder.RegisterType<Mailer>();
        _ = builder.RegisterType<SmtpMailSender>().As<IMailSender>();
        _ = builder.RegisterType<RazorViewToStringRenderer>();
        _ = builder.RegisterType<MailTemplateViewModelInstanceBuilder>();
        _ = builder.RegisterType<MailUrlBuilder>();
        _ = builder.RegisterType<AnalyticsService>();
        _ = builder.RegisterType<LastActiveTimeReport>();
        _ = builder.RegisterType<RangeServiceProvider>();
        _ = builder.RegisterType<UserContextFactory>();
        _ = builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>();
        _ = builder.RegisterType<LeaveNotificationFactory>();
    }
}
