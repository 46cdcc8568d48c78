/*
 * Typed access to mail, reporting and general settings on a snapshot or updater, each under a
 * fixed dotted key with a default for unset values. All email getters read the one "email" object,
 * so when it is missing each of them returns null or 0.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Web;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static partial class GlobalAppSettingsExtensions
{
    /// <summary>The SMTP server and sender; null when mail is not set up.</summary>
    public static EmailSettings GetEmail(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<EmailSettings>("email");

    public static int GetEmailSmtpProviderId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetEmail()?.SmtpProviderId ?? 0;

    public static string GetEmailFromAddress(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetEmail()?.FromAddress;

    public static string GetEmailUsername(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetEmail()?.Username;

    public static string GetEmailFromDisplayName(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetEmail()?.FromDisplayName;

    public static string GetFromMailAddressFromSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        // Provider id 0 sends from the configured from-address, and any other id uses the SMTP
        // user name; a null or empty result falls back to a fixed address.
        var email = snapshot.GetEmailSmtpProviderId() == 0 ? snapshot.GetEmailFromAddress() : snapshot.GetEmailUsername();
        return !string.IsNullOrEmpty(email) ? email : "noreply@mailer.example";
    }

    public static EmailReport[] GetEmailReportingReports(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<EmailReport[]>("email.reporting.reports") ?? Array.Empty<EmailReport>();

    /// <summary>The stored state of each report; a report not sent yet has an empty one.</summary>
    public static EmailReportState[] GetEmailReportingStateReports(this IGlobalAppSettingsSnapshot snapshot)
    {
        // A report with no stored state gets a new state holding only its id, added after the
        // stored ones. For example, states for ids 1 and 2 with reports 2 and 3 give states 1, 2
        // and a new 3. States whose report is no longer listed are kept.
        var states = snapshot.Get<EmailReportState[]>("email.reporting.states") ?? Array.Empty<EmailReportState>();
        return states.Concat(snapshot.GetEmailReportingReports()
                .Where(r => states.All(s => s.Id != r.Id))
                .Select(r => new EmailReportState { Id = r.Id }))
            .ToArray();
    }

    public static void SetEmailReportingStateReports(this GlobalAppSettingsUpdater updater, EmailReportState[] states)
        => updater.Set("email.reporting.states", states);

    public static TimeZoneInfo GetTimeZoneInfoOrLocal(this IGlobalAppSettingsSnapshot snapshot)
    {
        var id = snapshot.Get<string>("general.timeZone");
        // A missing id, or one the system doesn't know, gives the machine's local time zone
        // instead of an error.
        return id != null && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var timeZone) ? timeZone : TimeZoneInfo.Local;
    }

    /// <summary>
    /// Nullable read, so only a missing or null value defaults to Monday.
    /// </summary>
    public static DayOfWeek GetGeneralFirstDayOfWeek(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<DayOfWeek?>("general.firstDayOfWeek") ?? DayOfWeek.Monday;

    public static string GetDisplayDateFormat(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<string>("general.displayDateFormat") ?? "yyyy-MM-dd";

    /// <summary>The address users reach the server at; the address it listens on unless set.</summary>
    public static string GetActualServerUrl(this IGlobalAppSettingsSnapshot snapshot)
        => (snapshot.Get<string>("web.actualServerUrl") ?? new WebHostConfiguration(snapshot).Url).TrimEnd('/');

    /// <summary>The days of the week that are work days; the others are work-free.</summary>
    public static DayOfWeek[] GetWorkTimeWorkDays(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<DayOfWeek[]>("workTime.workDays")
           ?? new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
}
