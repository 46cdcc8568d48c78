using System;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>The model of a mail view: TemplateName is the view under Views/Mail.</summary>
public interface IMailTemplateViewModel
{
    string TemplateName { get; }
    string Subject { get; }
}

public class MailTestTemplateViewModel : IMailTemplateViewModel
{
    public string TemplateName => "MailTestTemplate";
    public string Subject { get; set; }
    public string ServerUrl { get; set; }
    public Translation Translation { get; set; }
}

public class MailSetPasswordTemplateViewModel : IMailTemplateViewModel
{
    public string TemplateName => "MailSetPasswordTemplate";
    public string Subject { get; set; }
    public string SetPasswordUrl { get; set; }
    /// <summary>
    /// Holds a SetPasswordMailTemplates value as a number.
    /// </summary>
    public int SetPasswordType { get; set; }
}

/// <summary>A scheduled report: each user's active time in one period.</summary>
public class MailReportTemplateViewModel : IMailTemplateViewModel
{
    public string TemplateName => "MailReportTemplate";
    public string Subject { get; set; }
    public MailReportType ReportType { get; set; }
    public DateOnly From { get; set; }
    /// <summary>The last day of the period.</summary>
    public DateOnly To { get; set; }
    public string TeamName { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a report with no users renders no rows.
    /// </summary>
    public MailReportRow[] Rows { get; set; } = Array.Empty<MailReportRow>();
}

public record MailReportRow(string UserDisplayName, TimeSpan ActiveTime)
{
    /// <summary>
    /// Hours are not wrapped at a day; 26 hours 5 minutes shows as "26:05". Seconds are dropped.
    /// </summary>
    public string ActiveTimeText => $"{(int)ActiveTime.TotalHours}:{ActiveTime.Minutes:00}";
}
