/*
 * Builds the model of a scheduled report mail. BuildAsync takes the date range from GetPeriod and
 * loads all users, cutting them down to a team's members when a team id is given. It asks
 * AnalyticsService for their active time in that range, sums it per user into rows sorted by name,
 * and builds the subject from a template and three values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>Builds the model of a scheduled report: the active time of each user of the team in the report's period.</summary>
public class MailTemplateViewModelInstanceBuilder
{
    private readonly AnalyticsService _analyticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;

    public MailTemplateViewModelInstanceBuilder(AnalyticsService analyticsService, GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase, TeamDatabase teamDatabase)
    {
        _analyticsService = analyticsService;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
    }

    /// <summary>The period before the one of currentDate, or the one of currentDate when forceCurrentPeriod; To is its last day.</summary>
    public static (DateOnly From, DateOnly To) GetPeriod(DateOnly currentDate, MailReportType reportType, DayOfWeek firstDayOfWeek, bool forceCurrentPeriod)
    {
        // back is how many periods to step back: 1 gives the period before the one holding
        // currentDate, and 0 gives that period itself.
        var back = forceCurrentPeriod ? 0 : 1;
        // From is the first day of the chosen period. For a Weekly report, any day of a week gives
        // the start of that week minus 7 days. For Monthly it is the first of the month before,
        // and for Yearly it is January 1 of the year before.
        var from = reportType switch
        {
            MailReportType.Weekly => currentDate.WeekStart(firstDayOfWeek).AddDays(-7 * back),
            MailReportType.Monthly => currentDate.MonthStart().AddMonths(-back),
            _ => new DateOnly(currentDate.Year - back, 1, 1)
        };
        var next = reportType switch
        {
            MailReportType.Weekly => from.AddDays(7),
            MailReportType.Monthly => from.AddMonths(1),
            _ => from.AddYears(1)
        };
        // To is the day before the next period starts, so the range includes both ends. For
        // example, Yearly with back 1 in year Y gives January 1 to December 31 of Y-1.
        return (from, next.AddDays(-1));
    }

    public async Task<IMailTemplateViewModel> BuildAsync(DateTime currentDate, MailReportType reportType, int? teamId, bool forceCurrentPeriod,
        string subjectTemplate, Translation translation, CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        var (from, to) = GetPeriod(DateOnly.FromDateTime(currentDate), reportType, snapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);

        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        Team team = null;
        if (teamId != null)
        {
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // Throws when no team has the id. SingleOrDefault also throws if two teams share it.
            team = teams.SingleOrDefault(t => t.TeamId == teamId) ?? throw new InvalidOperationException($"Team {teamId} does not exist.");
            // Users without a matching member entry are dropped, so a team with no members gives
            // empty Rows.
            users = users.Where(u => team.Members.Any(m => m.UserId == u.UserId)).ToArray();
        }

        var query = await _analyticsService.CreateReportQueryAsync(_analyticsService.GetActiveTimeReportGroupTypes(), users.Select(u => u.UserId).ToArray(),
            cancellationToken).ConfigureAwait(false);
        // The end passed is midnight after To, so the last day is counted in full. Results are
        // grouped by OwnerId so each user's slices can be summed below.
        var activeTimes = (await _analyticsService.GetActiveTimesAsync(query, from.ToDateTime(TimeOnly.MinValue), to.AddDays(1).ToDateTime(TimeOnly.MinValue),
            cancellationToken).ConfigureAwait(false)).ToLookup(a => a.OwnerId);

        var dateFormat = snapshot.GetDisplayDateFormat();
        // The subject values map [period] to the lowercase report type, for example weekly, and
        // [from] and [to] to the dates in the display format.
        var values = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
        {
            ["[period]"] = reportType.ToString().ToLowerInvariant(),
            ["[from]"] = from.ToString(dateFormat, CultureInfo.InvariantCulture),
            ["[to]"] = to.ToString(dateFormat, CultureInfo.InvariantCulture)
        });

        return new MailReportTemplateViewModel
        {
            Subject = translation.GetTranslatedMessageFromValues(string.IsNullOrEmpty(subjectTemplate) ? "ManicTime Server [period] report" : subjectTemplate, values),
            ReportType = reportType,
            From = from,
            To = to,
            TeamName = team?.Name,
            Rows = users
                .Select(u => new MailReportRow(u.DisplayName ?? u.Username,
                    TimeSpan.FromTicks(activeTimes[u.UserId].Sum(a => (a.End - a.Start).Ticks))))
                .OrderBy(r => r.UserDisplayName)
                .ToArray()
        };
    }
}
