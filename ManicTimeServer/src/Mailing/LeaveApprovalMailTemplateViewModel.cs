/*
 * Model for the leave approval mail. Create copies the given texts as they are and turns the leave
 * and its type into the values the view shows, and TemplateName picks the view the model is
 * rendered with.
 */
using System.Globalization;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Mailing;

public class LeaveApprovalMailTemplateViewModel : IMailTemplateViewModel
{
    public string TemplateName => "LeaveApprovalMailTemplate";
    public string Subject { get; private set; }
    public string Title { get; private set; }
    /// <summary>The answer to the request; null while it waits for one.</summary>
    public bool? Approved { get; private set; }
    public string ApproverNotes { get; private set; }
    public string UserDisplayName { get; private set; }
    public string LeaveTypeName { get; private set; }
    public string From { get; private set; }
    public string To { get; private set; }
    public string Url { get; private set; }
    public string UrlTextPart1 { get; private set; }
    public string UrlLabelPart2 { get; private set; }
    public Translation Translation { get; private set; }

    /// <summary>
    /// Both dates are written as yyyy-MM-dd with the invariant culture, so the mail looks the same
    /// whatever the server's culture is. A null leaveType only leaves LeaveTypeName null, but a
    /// null leave throws when From is read.
    /// </summary>
    public static LeaveApprovalMailTemplateViewModel Create(Leave leave, string subject, string title, bool? approved, string approverNotes,
        Translation translation, string userDisplayName, LeaveType leaveType, string url, string urlTextPart1, string urlLabelPart2)
        => new()
        {
            Subject = subject,
            Title = title,
            Approved = approved,
            ApproverNotes = approverNotes,
            Translation = translation,
            UserDisplayName = userDisplayName,
            LeaveTypeName = leaveType?.Name,
            From = leave.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            To = leave.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Url = url,
            UrlTextPart1 = urlTextPart1,
            UrlLabelPart2 = urlLabelPart2
        };
}
