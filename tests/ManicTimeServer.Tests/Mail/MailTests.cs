/*
 * Runs the mailer and the leave-notification factory against a real SMTP listener and reads back
 * what arrived as text. Each test owns a server and an SmtpTestServer, and both are disposed
 * together. SetUpMailAsync must run before any send. It points the email settings at the
 * listener's port and makes every weekday a work day, so sends are not skipped by the calendar.
 * Activity is seeded as active rows on a per-user computer-usage timeline, which the report totals
 * are drawn from.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace ManicTimeServer.Tests.Mail;

public sealed class MailTests : IDisposable
{
    private readonly TestServerFactory _server = new();
    private readonly SmtpTestServer _smtp = new();

    public void Dispose()
    {
        _server.Dispose();
        _smtp.Dispose();
    }

    private T Get<T>() => _server.Services.GetRequiredService<T>();

    /// <summary>
    /// Extra values are set after the defaults in the same commit, so passing workTime.workDays
    /// replaces the all-week list.
    /// </summary>
    private async Task SetUpMailAsync(params (string Key, object Value)[] values)
    {
        using var updater = await Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.Set("email", new EmailSettings { Host = "127.0.0.1", Port = _smtp.Port, FromAddress = "server@example.com" });
        updater.Set("workTime.workDays", Enum.GetValues<DayOfWeek>());
        foreach (var (key, value) in values)
            updater.Set(key, value);
        await updater.CommitAsync();
    }

    private Task<ServerUser> AddUserAsync(string username, string name)
        => Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew(UserType.ManicTime, username, username, name), default);

    private async Task AddActiveTimeAsync(int userId, DateTime start, TimeSpan duration)
    {
        // The key is built from the user id, so repeated calls for the same user share one
        // timeline.
        var key = "computer-usage-" + userId;
        await Get<JsonStore<Timeline>>().UpdateAsync(d =>
        {
            // Only the first call for a user adds the timeline; later calls just append activity
            // to it.
            if (d.Items.All(t => t.TimelineKey != key))
                d.Items.Add(new Timeline { TimelineKey = key, OwnerId = userId, Schema = TimelineSchema.Create(AnalyticsService.ComputerUsageTimelineType) });
        });
        // NewId assigns the row id inside the update, and IsActive marks the span as active time.
        await Get<JsonStore<ActivityReportActivity>>().UpdateAsync(d => d.Items.Add(
            new ActivityReportActivity { ActivityId = d.NewId(), TimelineKey = key, StartTime = start, EndTime = start + duration, IsActive = true }));
    }

    /// <summary>
    /// Takes the Monday-based week start WeekStart gives for today, goes back whole weeks and sets
    /// 09:00. If that start is the Monday two days before a Wednesday, weeksAgo 1 gives the Monday
    /// nine days earlier.
    /// </summary>
    private static DateTime WeekStart(int weeksAgo)
        => DateOnly.FromDateTime(DateTime.Now).WeekStart(DayOfWeek.Monday).AddDays(-7 * weeksAgo).ToDateTime(new TimeOnly(9, 0));

    [Fact]
    public async Task TestMailArrivesWithTheTestTemplate()
    {
        await SetUpMailAsync();
        // The test mail goes straight to the given address, and its template carries an embedded
        // PNG part, checked through its Content-Type line.
        await Get<Mailer>().SendTestMailAsync("admin@example.com", default);

        var message = Assert.Single(_smtp.Messages());
        Assert.Contains("To: admin@example.com", message);
        Assert.Contains("Subject: ManicTime Server test e-mail", message);
        Assert.Contains("The e-mail settings work.", message);
        Assert.Contains("Content-Type: image/png", message);
    }

    [Fact]
    public async Task WeeklyTeamReportIsSentOnceWithEachMembersActiveTime()
    {
        var ann = await AddUserAsync("ann@example.com", "Ann");
        var bob = await AddUserAsync("bob@example.com", "Bob");
        var eve = await AddUserAsync("eve@example.com", "Eve");
        // Eve is left out of the team, so her activity must not appear even though it falls in the
        // same week.
        var team = await Get<TeamDatabase>().SaveAsync(new Team(0, "Developers", [new TeamMember(ann.UserId), new TeamMember(bob.UserId)]), default);
        // Ann's 150 minutes show as 2:30 and Bob's hour as 1:00. Bob's five hours two weeks back
        // fall outside last week and are not added.
        await AddActiveTimeAsync(ann.UserId, WeekStart(1), TimeSpan.FromMinutes(150));
        await AddActiveTimeAsync(bob.UserId, WeekStart(1).AddDays(1), TimeSpan.FromHours(1));
        await AddActiveTimeAsync(bob.UserId, WeekStart(2), TimeSpan.FromHours(5));
        await AddActiveTimeAsync(eve.UserId, WeekStart(1), TimeSpan.FromHours(3));
        // The [from] placeholder in the subject is filled with the reported week's start in
        // yyyy-MM-dd form.
        await SetUpMailAsync(("email.reporting.reports", new[]
        {
            new EmailReport { Id = "weekly", TeamId = team.TeamId, Subject = "Week from [from]", Recipients = ["boss@example.com"], IsWeeklySelected = true }
        }));

        var mailer = Get<Mailer>();
        // The second run must find the report already sent for this week, so exactly one message
        // arrives.
        await mailer.SendMailsAsync(default);
        await mailer.SendMailsAsync(default);

        var message = Assert.Single(_smtp.Messages());
        Assert.Contains("To: boss@example.com", message);
        Assert.Contains($"Subject: Week from {WeekStart(1):yyyy-MM-dd}", message);
        Assert.Contains("<td>Ann</td><td>2:30</td>", message);
        Assert.Contains("<td>Bob</td><td>1:00</td>", message);
        Assert.DoesNotContain("Eve", message);
    }

    /// <summary>
    /// Each row gives a period, how many periods ago the report was last sent (null for never),
    /// whether activity exists before the current period, and whether a mail is expected. Sent
    /// within the current period means not due, and sent one period ago means due. With only
    /// today's activity, nothing is sent even though the report was never sent.
    /// </summary>
    [Theory]
    [InlineData(MailReportType.Weekly, 0, true, false)]
    [InlineData(MailReportType.Weekly, 1, true, true)]
    [InlineData(MailReportType.Monthly, 0, true, false)]
    [InlineData(MailReportType.Monthly, 1, true, true)]
    [InlineData(MailReportType.Annual, 0, true, false)]
    [InlineData(MailReportType.Annual, 1, true, true)]
    [InlineData(MailReportType.Weekly, null, false, false)]
    public async Task ReportIsDueOnceAPeriodWhenThereIsActivityBeforeThePeriod(MailReportType type, int? periodsSinceSent, bool activityBefore, bool sent)
    {
        var user = await AddUserAsync("ann@example.com", "Ann");
        // 400 days back lies before the start of any week, month or year containing today;
        // activity from today alone does not count as activity before the period.
        await AddActiveTimeAsync(user.UserId, activityBefore ? DateTime.Now.AddDays(-400) : DateTime.Today, TimeSpan.FromHours(1));
        var now = DateTime.Now;
        // Goes back n whole periods of the chosen type from now, so 0 gives now itself. The value
        // is written to all three last-sent fields, and only the selected period is switched on.
        DateTime? lastSent = periodsSinceSent is { } n
            ? type switch { MailReportType.Weekly => now.AddDays(-7 * n), MailReportType.Monthly => now.AddMonths(-n), _ => now.AddYears(-n) }
            : null;
        await SetUpMailAsync(
            ("email.reporting.reports", new[]
            {
                new EmailReport
                {
                    Id = "r", Recipients = ["boss@example.com"], IsWeeklySelected = type == MailReportType.Weekly,
                    IsMonthlySelected = type == MailReportType.Monthly, IsYearlySelected = type == MailReportType.Annual
                }
            }),
            ("email.reporting.states", new[] { new EmailReportState { Id = "r", WeeklyLastSent = lastSent, MonthlyLastSent = lastSent, YearlyLastSent = lastSent } }));

        await Get<Mailer>().SendMailsAsync(default);

        Assert.Equal(sent ? 1 : 0, _smtp.Messages().Length);
    }

    /// <summary>
    /// Either setting alone must stop the report: demo mode on, or an empty work-day list, so that
    /// today is no work day. Without them the weekly report would be due, since activity two weeks
    /// back lies before the current week.
    /// </summary>
    [Theory]
    [InlineData("demo.enabled", true)]
    [InlineData("workTime.workDays", new DayOfWeek[0])]
    public async Task NothingIsSentInDemoModeOrOnAWorkFreeDay(string key, object value)
    {
        var user = await AddUserAsync("ann@example.com", "Ann");
        await AddActiveTimeAsync(user.UserId, WeekStart(2), TimeSpan.FromHours(1));
        await SetUpMailAsync(("email.reporting.reports", new[] { new EmailReport { Id = "r", Recipients = ["boss@example.com"], IsWeeklySelected = true } }),
            (key, value));

        await Get<Mailer>().SendMailsAsync(default);

        Assert.Empty(_smtp.Messages());
    }

    [Fact]
    public async Task ActivationMailCarriesTheSetPasswordLinkAndAFailedSendIsStoredOnTheUser()
    {
        // The user is locked with the same secret that is then passed to the activation mail.
        var user = await Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew(UserType.ManicTime, "new", "new@example.com", "New").Lock("s3cret"), default);
        await SetUpMailAsync(("web.actualServerUrl", "http://mts.example"));
        var mailer = Get<Mailer>();

        await mailer.SendActivationMailAsync(user.UserId, user.Username, "s3cret", default);

        // The link joins web.actualServerUrl with the set-password path. The & appears as &amp;
        // because Messages decodes the base64 HTML body but leaves its entities alone.
        Assert.Contains("http://mts.example/set-password?type=0&amp;secret=s3cret", Assert.Single(_smtp.Messages()));
        // Stopping the listener makes the second send fail. The failure is not thrown; the mail's
        // subject is stored in the user's MailError instead.
        _smtp.Dispose();
        await mailer.SendActivationMailAsync(user.UserId, user.Username, "s3cret", default);
        var stored = (await Get<IUserDatabase>().GetUsersAsync(default, user.UserId)).Single();
        Assert.Equal("ManicTime Server - Complete user registration", stored.MailError);
    }

    [Fact]
    public async Task LeaveMailsShowTheLeaveAndGoToAnEmailUsernameOnly()
    {
        var worker = await AddUserAsync("worker@example.com", "Worker");
        var boss = await AddUserAsync("boss", "Boss");
        // Leave type 7 supplies the Vacation name that the approved mail shows for this leave.
        await new JsonStore<LeaveType>("LeaveTypes").UpdateAsync(d => d.Items.Add(new LeaveType(7, "Vacation")));
        await SetUpMailAsync();
        var factory = Get<LeaveNotificationFactory>();
        var leave = new Leave(3, worker.UserId, boss.UserId, new DateTime(2025, 7, 1), new DateTime(2025, 7, 4), 7);

        var mail = await factory.CreateLeaveApprovedMailAsync(leave, default);

        Assert.Equal("worker@example.com", Assert.Single(mail.To).Address);
        Assert.Equal("server@example.com", mail.From.Address);
        Assert.Contains("<td>Vacation</td>", mail.HtmlContent);
        Assert.Contains("<td>2025-07-01</td>", mail.HtmlContent);
        Assert.Contains("<td>2025-07-04</td>", mail.HtmlContent);
        // The new-leave mail would go to the approver, whose username boss is not an e-mail
        // address, so no mail is created.
        Assert.Null(await factory.CreateNewLeaveMailAsync(leave, default));
        var notification = factory.CreateNewLeaveNotification(leave);
        // The in-app notification still reaches the approver by user id, keyed to the approval of
        // leave 3.
        Assert.Equal((boss.UserId, "approveLeave/3"), (notification.UserId, notification.Key));
    }

    [Fact]
    public async Task LeaveNotificationsReadWholeInEnglish()
    {
        // The display date format decides how leave dates are written in the texts, as 21.12.2026
        // shows.
        await SetUpMailAsync(("general.displayDateFormat", "dd.MM.yyyy"));
        var factory = Get<LeaveNotificationFactory>();
        var translation = await Get<TranslationCache>().GetTranslationAsync();
        // Fills the translation for the notification's key with its values, giving the final
        // English sentence.
        string Text(CreateNotification n) => translation.GetTranslatedMessageFromValues(n.MessageTranslationKey, n.Values);
        var leave = new Leave(3, 1, 2, new DateTime(2026, 12, 21), new DateTime(2026, 12, 24), 7);

        Assert.Equal("Your leave from 21.12.2026 to 24.12.2026 was denied. Reason: \"Team is short-staffed\"",
            Text(await factory.CreateLeaveDeniedNotificationAsync(leave, "Team is short-staffed", default)));
        // With a null reason the sentence ends after "denied", with no empty Reason part.
        Assert.Equal("Your leave from 21.12.2026 to 24.12.2026 was denied.", Text(await factory.CreateLeaveDeniedNotificationAsync(leave, null, default)));
        var all = new[]
        {
            factory.CreateNewLeaveNotification(leave), factory.CreateNewLeaveDeleteRequestNotification(leave),
            factory.CreateNewLeaveForOtherUserNotification(leave), factory.CreateUpdatedLeaveForOtherUserNotification(leave),
            factory.CreateLeaveApprovedNotification(leave), factory.CreateLeaveDeleteApprovedNotification(leave),
            await factory.CreateLeaveDeleteDeniedNotificationAsync(leave, "No", default),
        };
        // No text may keep an unreplaced [placeholder], so every value a message uses must be
        // supplied by the factory.
        Assert.All(all, n => Assert.DoesNotContain("[", Text(n)));
        // all[^1] is the delete-denied notification, which carries its reason the same way a
        // denied leave does.
        Assert.EndsWith("was denied. Reason: \"No\"", Text(all[^1]));
    }
}
