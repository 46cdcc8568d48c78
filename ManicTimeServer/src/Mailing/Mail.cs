using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>An HTML mail, sent by <see cref="IMailSender"/>.</summary>
public class Mail
{
    public MailAddress From { get; set; }
    /// <summary>
    /// Starts empty; recipients are added to it, not assigned.
    /// </summary>
    public MailAddressCollection To { get; } = new();
    public string Subject { get; set; }
    public string HtmlContent { get; set; }
    /// <summary>
    /// Starts empty. Inline files are referenced from the HTML by ContentId.
    /// </summary>
    public ICollection<Attachment> Attachments { get; } = new List<Attachment>();
}

/// <summary>A file sent with a mail; an inline one is shown in the HTML as "cid:" + ContentId.</summary>
public class Attachment
{
    public string ContentId { get; set; }
    public string ContentType { get; set; }
    public string FileName { get; set; }
    public bool IsInline { get; set; }
}

public class MailSendException : Exception
{
    public MailSendException(string message, IEnumerable<string> successfullySentTo, Exception innerException)
        : base(message, innerException)
    {
        // The recipients are copied when the exception is built, so later changes to the passed
        // sequence are not seen.
        SuccessfullySentTo = successfullySentTo.ToArray();
    }

    /// <summary>The recipients that did get the mail.</summary>
    public IReadOnlyCollection<string> SuccessfullySentTo { get; }
}

public enum MailReportType
{
    Weekly,
    Monthly,
    Annual
}

public enum SetPasswordMailTemplates
{
    GettingStarted,
    ResetPassword
}

/// <summary>A scheduled report: its recipients get the active time of the team (0: all users) after each selected period.</summary>
public class EmailReport
{
    public string Id { get; set; }
    /// <summary>
    /// 0 means all users; Mailer passes it to the report builder as no team.
    /// </summary>
    public int TeamId { get; set; }
    public string Subject { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a new report has no one to mail.
    /// </summary>
    public string[] Recipients { get; set; } = Array.Empty<string>();
    public bool IsYearlySelected { get; set; }
    public bool IsMonthlySelected { get; set; }
    public bool IsWeeklySelected { get; set; }
    /// <summary>
    /// Only hours and minutes count. The report goes out on the first run at or after this time of
    /// day in the settings time zone.
    /// </summary>
    public TimeSpan TimeOfDay { get; set; }
}

/// <summary>When a report was last sent, per period.</summary>
public class EmailReportState
{
    public string Id { get; set; }
    /// <summary>
    /// Null means never sent, which makes the report due on the next run.
    /// </summary>
    public DateTime? YearlyLastSent { get; set; }
    public DateTime? MonthlyLastSent { get; set; }
    public DateTime? WeeklyLastSent { get; set; }
}

/// <summary>The SMTP server mails are sent through and the sender. SmtpProviderId 0 is a custom server, whose sender is FromAddress; others send as Username.</summary>
public class EmailSettings
{
    public int SmtpProviderId { get; set; }
    public string Host { get; set; }
    /// <summary>
    /// Defaults to 25 when no port is set.
    /// </summary>
    public int Port { get; set; } = 25;
    public bool EnableSsl { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string FromAddress { get; set; }
    public string FromDisplayName { get; set; }
}
