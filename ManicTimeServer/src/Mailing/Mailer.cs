/*
 * Sends the scheduled weekly, monthly and annual report mails, plus on-demand report, test and
 * password-setting mails. SendMailsAsync runs SendMailsForTenantAsync once per user scope
 * (multitenant) or once globally. That method checks CanSend, reads the active-time range and
 * builds every due mail through GenerateMailMessagesWithMailReportAsync, GetReportTypes and the
 * ShouldSend* checks. It then sends each mail whose configured time of day has passed and writes
 * the new last-sent timestamps back through a settings updater. Every path renders a Razor view to
 * HTML and wraps it with CreateMail before handing it to IMailSender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TimeZone;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Time;
using System.IO;
using System.Net.Mail;
using System.Threading;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;

namespace Oblatix.ManicTime.Server.Mailing
{
    public class Mailer
    {
        private readonly ManicTime.Shared.Reporting.ReportQueries.LastActiveTime.LastActiveTimeReport _lastActiveTimeReport;
        private readonly AnalyticsService _analyticsService;
        private readonly MailTemplateViewModelInstanceBuilder _mailTemplateViewModelBuilder;
        private readonly RazorViewToStringRenderer _viewRenderer;
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly MailUrlBuilder _mailUrlBuilder;
        private readonly IUserService _userService;
        private readonly IMailSender _mailSender;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly ILogger<Mailer> _logger;
        private readonly ITenantAccessor _tenantAccessor;
        private readonly UserContextFactory _userContextFactory;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        /// <summary>
        /// Folder of the logo image, built once per instance from the content folder.
        /// GetAttachments resolves the logo file against it.
        /// </summary>
        private readonly string _imagesFolder = Path.Combine(FileServer.ContentFolder, "assets");
        private readonly TranslationCache _translationCache;

        public Mailer(ManicTime.Shared.Reporting.ReportQueries.LastActiveTime.LastActiveTimeReport lastActiveTimeReport,
                      TranslationCache translationCache,
                      AnalyticsService analyticsService,
                      MailTemplateViewModelInstanceBuilder mailTemplateViewModelBuilder,
                      RazorViewToStringRenderer viewRenderer,
                      RangeServiceProvider rangeServiceProvider,
                      MailUrlBuilder mailUrlBuilder,
                      IUserService userService,
                      IMailSender mailSender,
                      GlobalAppSettings globalAppSettings,
                      IUserDatabase userDatabase,
                      IMultitenancySettings multitenancySettings,
                      ILogger<Mailer> logger,
                      ITenantAccessor tenantAccessor,
                      UserContextFactory userContextFactory,
                      IUserContextScopeFactory userContextScopeFactory)
        {
            _lastActiveTimeReport = lastActiveTimeReport;
            _analyticsService = analyticsService;
            _mailTemplateViewModelBuilder = mailTemplateViewModelBuilder;
            _viewRenderer = viewRenderer;
            _rangeServiceProvider = rangeServiceProvider;
            _mailUrlBuilder = mailUrlBuilder;
            _userService = userService;
            _mailSender = mailSender;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _logger = logger;
            _tenantAccessor = tenantAccessor;
            _userContextFactory = userContextFactory;
            _userContextScopeFactory = userContextScopeFactory;
            _translationCache = translationCache;
        }

        /// <summary>
        /// Yields a single inline PNG whose ContentId "logo" lets the rendered HTML show it by
        /// content id. Each enumeration creates a new Attachment object, so every mail gets its own
        /// instance.
        /// </summary>
        private IEnumerable<Attachment> GetAttachments()
        {
            yield return new Attachment
            {
                ContentId = "logo",
                ContentType = MediaTypes.ImagePng,
                FileName = Path.Combine(_imagesFolder, "logo64-with-border.png"),
                IsInline = true
            };
        }

        /// <summary>
        /// Builds a day-grouped last-active-time query over the active-time report group types. It
        /// returns the earliest first-active time and the latest last-active time across all rows.
        /// It returns null when the report has no rows or no row has a value.
        /// </summary>
        private async Task<Tuple<Date, Date>> GetActiveTimeRangeAsync(CancellationToken cancellationToken)
        {
            var reportTypes = _analyticsService.GetActiveTimeReportGroupTypes();

            var query = await _analyticsService.CreateReportQueryAsync(reportTypes, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var lastActiveTime = _analyticsService.CreateGetLastActiveTimeQuery(GroupByUnit.Day, query);

            var result = await _lastActiveTimeReport.GetAsync(lastActiveTime, cancellationToken).ConfigureAwait(false);

            if (result == null || result.Length == 0)
                return null;

            // Start and end values are collected separately, so they can come from different rows.
            // Example: rows (Mar 3, Mar 9) and (Jan 5, null) give a range from Jan 5 to Mar 9.
            var start = result.Where(x => x.FirstActiveTime.HasValue)
                .Select(x => x.FirstActiveTime.Value)
                .ToArray();

            var end = result.Where(x => x.LastActiveTime.HasValue)
                .Select(x => x.LastActiveTime.Value)
                .ToArray();

            if (!start.Any() || !end.Any())
                return null;

            return Tuple.Create(new Date(start.Min()), new Date(end.Max()));
        }

        /// <summary>
        /// An annual mail is due only when the yearly option is selected, nothing was sent yet this
        /// calendar year, and activity began no later than last year. Example: today in year Y and
        /// last sent in Y-1 means it is not sent yet. If the first activity is in Y, the mail is
        /// skipped because there is no full past year to report. A null range counts as active
        /// before, so missing report data never blocks the mail.
        /// </summary>
        private bool ShouldSendAnnualMail(EmailReportState emailState, bool IsYearlySelected, Tuple<Date,Date> activeTimeRange, DateOnly today)
        {
            if (!IsYearlySelected)
                return false;

            var notSentYet = !emailState.YearlyLastSent.HasValue || emailState.YearlyLastSent.Value.Year < today.Year;

            var lastYear = today.Year - 1;
            var activeBefore = activeTimeRange == null || activeTimeRange.Item1.Year <= lastYear;

            return activeBefore && notSentYet;
        }

        private bool ShouldSendMonthlyMail(EmailReportState reportState, bool isMonthlySelected, Tuple<Date, Date> activeTimeRange, DateOnly today)
        {
            if (!isMonthlySelected)
                return false;

            // Compares whole months by their first day. A mail last sent anywhere in March is
            // therefore due on any day in April.
            var notSentYet = !reportState.MonthlyLastSent.HasValue || DateOnly.FromDateTime(reportState.MonthlyLastSent.Value).MonthStart() < today.MonthStart();

            // Activity must start in a month before the current one. If the first activity falls
            // in the current month, no monthly mail is sent.
            var activeBefore = activeTimeRange == null || activeTimeRange.Item1.ToDateOnly().MonthStart() < today.MonthStart();

            return activeBefore && notSentYet;
        }

        private bool ShouldSendWeeklyMail(EmailReportState reportState, bool isWeeklySelected, Tuple<Date, Date> activeTimeRange, DayOfWeek firstDayOfWeek, DateOnly today)
        {
            if (!isWeeklySelected)
                return false;

            // The && binds tighter than ||, so this reads as "never sent" OR (today's week starts
            // after the last-sent week AND today's year is not earlier than the last-sent year).
            // Week starts use the configured first day of week, so a change to that setting moves
            // the boundary.
            var notSentYet = !reportState.WeeklyLastSent.HasValue
                    || today.WeekStart(firstDayOfWeek) > DateOnly.FromDateTime(reportState.WeeklyLastSent.Value).WeekStart(firstDayOfWeek)
                    && today.Year >= reportState.WeeklyLastSent.Value.Year;

            // Activity counts as earlier if it started in a previous year, or its week start comes
            // before today's week start. With no range known, activity also counts as earlier.
            var activeBefore = activeTimeRange == null
                    || activeTimeRange.Item1.Year < today.Year
                    || activeTimeRange.Item1.ToDateOnly().WeekStart(firstDayOfWeek) < today.WeekStart(firstDayOfWeek);

            return activeBefore && notSentYet;
        }

        /// <summary>
        /// Renders the view named by the view model's TemplateName to HTML. It returns a
        /// one-element array holding a mail with the logo attachment and the view model's subject.
        /// </summary>
        private Mail[] GenerateMailMessages(string fromMailAddress, string fromDisplayName, string[] recipients, IMailTemplateViewModel mailTemplateViewModel)
        {
            var htmlContent = _viewRenderer.RenderViewToString(mailTemplateViewModel.TemplateName, mailTemplateViewModel);

            return new[]
            {
                CreateMail(fromMailAddress, fromDisplayName, recipients, mailTemplateViewModel.Subject, htmlContent, GetAttachments())
            };
        }

        /// <summary>
        /// Builds the mail: the sender display name falls back to the address itself when null or
        /// empty. Each recipient string becomes a MailAddress, and a null attachments argument
        /// (used by the password mails) adds nothing.
        /// </summary>
        private Mail CreateMail(string fromMailAddress, string fromDisplayName, string[] recipients, string subject, string htmlContent, IEnumerable<Attachment> attachments)
        {
            var mail = new Mail
            {
                From = new MailAddress(fromMailAddress, string.IsNullOrEmpty(fromDisplayName) ? fromMailAddress : fromDisplayName),
            };
            // new MailAddress throws FormatException for a string that is not a valid address, so
            // one bad recipient fails the whole mail.
            recipients.Each(r => mail.To.Add(new MailAddress(r)));
            mail.Subject = subject;
            mail.HtmlContent = htmlContent;
            attachments?.Each(a => mail.Attachments.Add(a));

            return mail;
        }

        /// <summary>
        /// Gate checked before any scheduled mail work for a tenant; it reads a fresh settings
        /// snapshot.
        /// </summary>
        private bool CanSend(RangeService rangeService, DateOnly today)
        {
            var snapshot = _globalAppSettings.GetSnapshot();

            // if demo mode - skip
            if (snapshot.DemoEnabled())
                return false;

            // if not configured - skip
            if (snapshot.GetEmail() == null)
                return false;

            // if there are no reports active - skip
            if (!snapshot.GetEmailReportingReports().Any())
                return false;

            // if today is work free day - skip
            if (rangeService.IsWorkFreeDay(today.ToDate(), false))
                return false;

            return true;
        }

        /// <summary>
        /// Entry point for the scheduled run. With multitenancy on, it walks every user from the
        /// user database. Otherwise it runs once for the global settings.
        /// </summary>
        public async Task SendMailsAsync(CancellationToken cancellationToken)
        {
            if (_multitenancySettings.Enabled)
            {
                var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

                foreach (var user in users)
                {
                    var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);

                    // The user context scope must be active while the RangeService is created and
                    // the mails are sent. Settings, the tenant accessor and the reports then
                    // resolve to that user, and the scope is disposed before the next user.
                    using (_userContextScopeFactory.Create(userContext))
                    {
                        var rangeService = _rangeServiceProvider.Create();
                        await SendMailsForTenantAsync(rangeService, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                var rangeService = _rangeServiceProvider.Create();
                await SendMailsForTenantAsync(rangeService, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Does one tenant's scheduled run. Every exception is caught and logged at the end, so a
        /// failure for one user does not stop the loop in SendMailsAsync.
        /// </summary>
        private async Task SendMailsForTenantAsync(RangeService rangeService, CancellationToken cancellationToken)
        {
            try
            {
                var settingsSnapshot = _globalAppSettings.GetSnapshot();
                // Today and now are evaluated in the configured time zone, or local time when none
                // is set, both for the gate and for the send-time check.
                var timeZone = settingsSnapshot.GetTimeZoneInfoOrLocal();
                if (!CanSend(rangeService, timeZone.Today())) return;

                // Mutable copy of the stored report states. Changed entries are swapped into it
                // before it is saved.
                var states = settingsSnapshot.GetEmailReportingStateReports().ToList();

                var activeTimeRange = await GetActiveTimeRangeAsync(cancellationToken).ConfigureAwait(false);

                var atLeastOnelastSavedChanged = false;
                // All due mails for every report are rendered before the time-of-day filter. A
                // mail skipped below is rendered again on the next run.
                var mailMessagesForAllTeams = await GenerateMailMessagesWithMailReportAsync(activeTimeRange, cancellationToken).ConfigureAwait(false);
                var statesWithSameId = new Dictionary<string, EmailReportState>();
                foreach (var mm in mailMessagesForAllTeams)
                {
                    // Item2 is the report definition; its TimeOfDay is cut to whole minutes before
                    // comparison. Example: a setting of 08:30:45 gives a threshold of 08:30. A run
                    // at 08:29 skips the mail and leaves its state unchanged, so a later run
                    // retries it.
                    var t = mm.Item2.TimeOfDay;
                    if (timeZone.Now().TimeOfDay < new TimeSpan(t.Hours, t.Minutes, 0))
                        continue;

                    try
                    {
                        await _mailSender.SendAsync(mm.Item1, false, cancellationToken).ConfigureAwait(false);
                    }
                    catch (MailSendException e)
                    {
                        _logger.LogError(e, $"Error sending mail for tenant '{_tenantAccessor.Tenant?.UserId}'.");
                        // if not single message is delevired let's skip this report
                        if (!e.SuccessfullySentTo.Any())
                            continue;
                    }

                    // in case when mail to one recipient is not sent we still need should update LastRunDate
                    // but as only one report can have the recipient (as team is unique to each report, every team member 
                    // should be in one report only - this is checked) let's just check if states were modified on previous run	
                    // report loop and if loop is not preempted (we can fix this if needed) OR 
                    // this report group didn't send anything - lets update it's timestamp
                    if (!statesWithSameId.ContainsKey(mm.Item3.Id))
                        statesWithSameId.Add(mm.Item3.Id, mm.Item3);

                    // Item4 selects which last-sent field gets the current time in the tenant's
                    // time zone.
                    SetMailReportSettingLastSavedDate(statesWithSameId[mm.Item3.Id], mm.Item4, timeZone.Now());
                    atLeastOnelastSavedChanged = true;
                }

                // Nothing is written to settings unless at least one mail went out. This keeps
                // runs with nothing due from committing anything.
                if (atLeastOnelastSavedChanged)
                {
                    var reportStateChanges = statesWithSameId.Values;

                    // Finds the stored state with each changed Id, removes it and appends the
                    // changed one, so each Id stays once in the list. SingleOrDefault throws if
                    // the list holds two states with the same Id, and that exception is caught by
                    // the outer handler.
                    var updatedReportStates = reportStateChanges
                        .Select(state => states.SingleOrDefault(x => x.Id == state.Id))
                        .ToList();

                    states.RemoveRange(updatedReportStates);
                    states.AddRange(reportStateChanges);

                    // With multitenancy the updater comes from the current user scope. Otherwise
                    // it is the global-scope updater, matching where SendMailsAsync read the
                    // settings.
                    using (var updater = _multitenancySettings.Enabled
                        ? await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false)
                        : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
                    {
                        updater.SetEmailReportingStateReports(states.ToArray());
                        await updater.CommitAsync().ConfigureAwait(false); // always commit changes (ignore cancellationToken)
                    }
                }
            }
            catch (Exception e)

            {
                // Logs with the current tenant's user id, which is null outside a tenant scope.
                _logger.LogError(e, $"Error sending mails for tenant '{_tenantAccessor.Tenant?.UserId}'.");
            }
        }

        /// <summary>
        /// For each configured report, pairs it with its state by Id and asks GetReportTypes which
        /// periods are due. It builds one view model and mail per due type. Each tuple carries
        /// mail, report, state and type so the caller can check the send time and update the right
        /// timestamp. The translation is fetched once and reused for every mail.
        /// </summary>
        private async Task<Tuple<Mail, EmailReport, EmailReportState, MailReportType>[]> GenerateMailMessagesWithMailReportAsync(
            Tuple<Date, Date> activeTimeRange,
            CancellationToken cancellationToken)
        {
            // all mails
            var allMailMessages = new List<Tuple<Mail, EmailReport, EmailReportState, MailReportType>>();

            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            var firstDayOfWeek = settingsSnapshot.GetGeneralFirstDayOfWeek();
            var fromDisplayName = settingsSnapshot.GetEmailFromDisplayName();

            var emailReports = settingsSnapshot.GetEmailReportingReports();
            var emailStates = settingsSnapshot.GetEmailReportingStateReports();

            var timeZone = settingsSnapshot.GetTimeZoneInfoOrLocal();

            var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

            foreach (var emailReport in emailReports)
            {
                // state with same Id as the current report 
                var emailStateWithSameId = emailStates.SingleOrDefault(x => x.Id == emailReport.Id);

                // Decided against today in the configured time zone and against the active-time
                // range shared by all reports.
                var rts = GetReportTypes(
                    emailStateWithSameId,
                    emailReport,
                    activeTimeRange,
                    firstDayOfWeek,
                    timeZone.Today());

                foreach (var rt in rts)
                {
                    // A TeamId of 0 in the report settings means no team, so it is passed on as
                    // null. forceCurrentPeriod is false for the scheduled run.
                    var mailTemplateViewModel = await _mailTemplateViewModelBuilder.BuildAsync(
                        timeZone.Now(),
                        rt,
                        teamId: emailReport.TeamId == 0 ? null : emailReport.TeamId,
                        forceCurrentPeriod: false,
                        subjectTemplate: emailReport.Subject,
                        translation,
                        cancellationToken).ConfigureAwait(false);
                    var mailMessages = GenerateMailMessages(settingsSnapshot.GetFromMailAddressFromSettings(), fromDisplayName, emailReport.Recipients, mailTemplateViewModel)
                        .Select(mm => Tuple.Create(mm, emailReport, emailStateWithSameId, rt));

                    allMailMessages.AddRange(mailMessages);
                }
            }

            return allMailMessages.ToArray();
        }

        /// <summary>
        /// Returns the due types in the order Annual, Monthly, Weekly. One report can yield several
        /// on the same day, for example all three on the first working day after a new year starts.
        /// </summary>
        private MailReportType[] GetReportTypes(EmailReportState mailReportState,
                                                EmailReport mailReport,
                                                Tuple<Date, Date> activeTimeRange,
                                                DayOfWeek firstDayOfWeek,
                                                DateOnly today)
        {
            var rts = new List<MailReportType>();
            if (ShouldSendAnnualMail(mailReportState, mailReport.IsYearlySelected, activeTimeRange, today))
                rts.Add(MailReportType.Annual);
            if (ShouldSendMonthlyMail(mailReportState, mailReport.IsMonthlySelected, activeTimeRange, today))
                rts.Add(MailReportType.Monthly);
            if (ShouldSendWeeklyMail(mailReportState, mailReport.IsWeeklySelected, activeTimeRange, firstDayOfWeek, today))
                rts.Add(MailReportType.Weekly);
            return rts.ToArray();
        }

        /// <summary>
        /// On-demand send for the given date, team and types, with recipients separated by
        /// newlines. It skips the CanSend gate, the time-of-day check and any state update. Send
        /// errors reach the caller because nothing here catches them.
        /// </summary>
        public async Task SendMailAsync(DateTime currentDate, string recipients, int? teamId, bool forceCurrentPeriod, string subjectTemplate, CancellationToken cancellationToken, params MailReportType[] reportTypes)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var fromDisplayName = snapshot.GetEmailFromDisplayName();
            var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            foreach (var reportType in reportTypes)
            {
                var mailTemplateViewModel = await _mailTemplateViewModelBuilder.BuildAsync(
                    currentDate,
                    reportType,
                    teamId: teamId,
                    forceCurrentPeriod: forceCurrentPeriod,
                    subjectTemplate: subjectTemplate,
                    translation,
                    cancellationToken).ConfigureAwait(false);
                // Each line of the recipients text becomes one address of a single mail, not a
                // separate mail per recipient.
                var mailMessages = GenerateMailMessages(snapshot.GetFromMailAddressFromSettings(), fromDisplayName, recipients.Split("\n"), mailTemplateViewModel);

                foreach (var mailMessage in mailMessages)
                    await _mailSender.SendAsync(mailMessage, true, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends a test mail with the server URL and the translated test subject to
        /// newline-separated recipients. Errors propagate to the caller.
        /// </summary>
        public async Task SendTestMailAsync(string recipients, CancellationToken cancellationToken)
        {
            var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            var mailTemplateViewModel = new MailTestTemplateViewModel
            {
                ServerUrl = _mailUrlBuilder.GetServerUrl(),
                Subject = translation.Mapper.GetValueOrDefault("emailMessage.testEmailSubject"),
                Translation = translation
            };
            var mailMessages = GenerateMailMessages(_globalAppSettings.GetSnapshot().GetFromMailAddressFromSettings(),
                _globalAppSettings.GetSnapshot().GetEmailFromDisplayName(),
                recipients.Split("\n"), mailTemplateViewModel);
            foreach (var mailMessage in mailMessages)
                await _mailSender.SendAsync(mailMessage, true, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// New-user activation: the getting-started template is used for both the mail and the
        /// set-password link.
        /// </summary>
        public async Task SendActivationMailAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken) => await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Complete user registration", (int)SetPasswordMailTemplates.GettingStarted, cancellationToken).ConfigureAwait(false);

        /// <summary>
        /// Forgotten-password reset has no user id. No mail error is recorded or cleared for the
        /// user.
        /// </summary>
        public async Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken) => await SendPasswordSetMailAsync(null, recipient, passwordResetSecret, "ManicTime Server - Password reset", (int)SetPasswordMailTemplates.ResetPassword, cancellationToken).ConfigureAwait(false);

        /// <summary>
        /// Locked-user reset uses the reset-password template but passes the getting-started type
        /// for the link URL.
        /// </summary>
        public async Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken) => await SendPasswordSetMailAsync(userId, recipient, lockSecret, "ManicTime Server - Password reset", (int)SetPasswordMailTemplates.ResetPassword, cancellationToken, (int)SetPasswordMailTemplates.GettingStarted).ConfigureAwait(false);

        /// <summary>
        /// Builds the set-password link from the secret and the URL type, which defaults to the
        /// template type. It renders the template and sends a mail with no attachments, so there is
        /// no inline logo.
        /// </summary>
        private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subject, int passwordSetMailTemplateType, CancellationToken cancellationToken, int? passwordSetUrlType = null)
        {
            var mailTemplateViewModel = new MailSetPasswordTemplateViewModel() 
            { 
                SetPasswordUrl = _mailUrlBuilder.GetSetPasswordUrl(secret, passwordSetUrlType ?? passwordSetMailTemplateType), 
                Subject = subject,
                SetPasswordType = passwordSetMailTemplateType
            };  
            var htmlContent = _viewRenderer.RenderViewToString(mailTemplateViewModel.TemplateName, mailTemplateViewModel);
            
            var mail = CreateMail(_globalAppSettings.GetSnapshot().GetFromMailAddressFromSettings(), _globalAppSettings.GetSnapshot().GetEmailFromDisplayName(),
                new[] { recipient }, mailTemplateViewModel.Subject, htmlContent: htmlContent, attachments: null);

            await SendActivationMailWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Send errors are logged and not rethrown. On success the user's stored mail error is
        /// cleared to null; on failure the mail subject is stored as the error. A null userId skips
        /// both steps.
        /// </summary>
        private async Task SendActivationMailWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
        {
            try
            {
                await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
                if (userId != null)
                    await _userService.SetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error sending activation mail");
                if (userId != null)
                    await _userService.SetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Changes the given state object in place; the caller saves it later. A report type other
        /// than the three handled leaves the state untouched.
        /// </summary>
        private void SetMailReportSettingLastSavedDate(EmailReportState reportState, MailReportType reportType, DateTime currentDate)
        {
            switch (reportType)
            {
                case MailReportType.Weekly:
                    reportState.WeeklyLastSent = currentDate;
                    return;
                case MailReportType.Monthly:
                    reportState.MonthlyLastSent = currentDate;
                    return;
                case MailReportType.Annual:
                    reportState.YearlyLastSent = currentDate;
                    break;
            }

        }
    }
}
