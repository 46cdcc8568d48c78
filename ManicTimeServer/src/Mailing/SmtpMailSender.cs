/*
 * Sends a Mail through the configured SMTP server one recipient at a time, so each message carries
 * only its own recipient in To. Addresses that were sent to are collected. If any send fails, a
 * MailSendException reports those addresses with the last error caught.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing;

public interface IMailSender
{
    /// <summary>Sends the mail to each recipient; throws <see cref="MailSendException"/> when one did not get it.</summary>
    Task SendAsync(Mail mail, bool stopOnFirstError, CancellationToken cancellationToken);
}

/// <summary>Sends mails through the SMTP server of the e-mail settings.</summary>
public class SmtpMailSender : IMailSender
{
    private readonly GlobalAppSettings _globalAppSettings;

    public SmtpMailSender(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public async Task SendAsync(Mail mail, bool stopOnFirstError, CancellationToken cancellationToken)
    {
        // Settings come from a new snapshot on each call. Missing settings throw before any
        // connection, with an empty list of sent addresses.
        var settings = _globalAppSettings.GetSnapshot().GetEmail()
                       ?? throw new MailSendException("E-mail settings are missing.", Array.Empty<string>(), null);
        using var client = new SmtpClient(settings.Host, settings.Port) { EnableSsl = settings.EnableSsl };
        // Credentials are set only when a Username is set; otherwise the client sends without
        // logging in.
        if (!string.IsNullOrEmpty(settings.Username))
            client.Credentials = new NetworkCredential(settings.Username, settings.Password);

        var sentTo = new List<string>();
        Exception error = null;
        // Addresses that differ only in case are sent to once, and the first one is kept.
        foreach (var recipient in mail.To.DistinctBy(a => a.Address, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var message = CreateMessage(mail, recipient);
                await client.SendMailAsync(message, cancellationToken).ConfigureAwait(false);
                sentTo.Add(recipient.Address);
            }
            catch (Exception e) when (e is SmtpException or System.IO.IOException or InvalidOperationException)
            {
                // Without stopOnFirstError the loop goes on, and only the last error is kept.
                error = e;
                if (stopOnFirstError)
                    break;
            }
        }

        if (error != null)
            throw new MailSendException($"Mail '{mail.Subject}' was not sent to every recipient.", sentTo, error);
    }

    /// <summary>
    /// The HTML body is an alternate view, and a null HtmlContent gives an empty body. Inline
    /// attachments become linked resources the HTML refers to as cid:ContentId, and the others
    /// become normal attachments read from FileName.
    /// </summary>
    private static MailMessage CreateMessage(Mail mail, MailAddress recipient)
    {
        var message = new MailMessage { From = mail.From, Subject = mail.Subject };
        message.To.Add(recipient);
        var html = AlternateView.CreateAlternateViewFromString(mail.HtmlContent ?? string.Empty, null, MediaTypeNames.Text.Html);
        foreach (var attachment in mail.Attachments)
        {
            if (attachment.IsInline)
                html.LinkedResources.Add(new LinkedResource(attachment.FileName, attachment.ContentType) { ContentId = attachment.ContentId });
            else
                message.Attachments.Add(new System.Net.Mail.Attachment(attachment.FileName, attachment.ContentType) { ContentId = attachment.ContentId });
        }
        message.AlternateViews.Add(html);
        return message;
    }
}
