/*
 * Builds, for each owner in an analytics query, the first and last day they were active. It asks
 * the analytics service for all active times over the whole DateTime range and groups them by
 * owner.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries
{
    public enum GroupByUnit
    {
        Day
    }
}

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime
{
    public record LastActiveTimeQuery(GroupByUnit Unit, ReportQuery Query);

    /// <summary>A user's first and last active time (to the unit of the query).</summary>
    public record LastActiveTimeRow(int UserId, DateTime? FirstActiveTime, DateTime? LastActiveTime);

    public class LastActiveTimeReport
    {
        private readonly AnalyticsService _analyticsService;

        public LastActiveTimeReport(AnalyticsService analyticsService)
        {
            _analyticsService = analyticsService;
        }

        public async Task<LastActiveTimeRow[]> GetAsync(LastActiveTimeQuery query, CancellationToken cancellationToken)
        {
            var activeTimes = await _analyticsService.GetActiveTimesAsync(query.Query, DateTime.MinValue, DateTime.MaxValue, cancellationToken)
                .ConfigureAwait(false);
            // Both ends are cut to the date, so an owner active Monday 08:00–09:00 and Wednesday
            // 17:00–18:30 gets Monday and Wednesday at midnight. Owners with no active times get
            // no row.
            return activeTimes
                .GroupBy(a => a.OwnerId)
                .Select(g => new LastActiveTimeRow(g.Key, g.Min(a => a.Start).Date, g.Max(a => a.End).Date))
                .ToArray();
        }
    }
}
