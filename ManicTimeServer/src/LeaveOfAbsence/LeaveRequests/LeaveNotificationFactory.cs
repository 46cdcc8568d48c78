/*
 * Builds the in-app notifications and HTML e-mails sent as a leave request moves through its life:
 * created, asked to be deleted, approved, denied, or created or updated by someone else for a
 * user. The notification methods fill in a CreateNotification for one user id and add formatted
 * dates, and sometimes a translated reason, as placeholder values. The mail methods follow one
 * pattern. They load the recipient, stop with null when that user's username is not a mail
 * address, and otherwise load the translation, settings snapshot and leave type. Then they render
 * the shared LeaveApprovalMailTemplate view into a Mail with sender, recipient and subject set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Notifications;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveRequests
{
	/// <summary>
	/// Holds only injected services and no per-call state, so its methods are independent of each
	/// other and can be called in any order.
	/// </summary>
	public class LeaveNotificationFactory
	{
		/// <summary>
		/// Source of the translation whose Mapper and GetTranslatedMessageFromValues supply
		/// localized reason labels, subjects and link texts; every call here passes false as its
		/// first argument.
		/// </summary>
		private readonly TranslationCache _translationCache;
		private readonly GlobalAppSettings _appSettings;
		private readonly IUserDatabase _userDatabase;
		private readonly LeaveTypeDatabase _leaveTypeDatabase;
		private readonly RazorViewToStringRenderer _razorViewToStringRenderer;

		public LeaveNotificationFactory(
			TranslationCache translationCache,
			GlobalAppSettings appSettings,
			IUserDatabase userDatabase,
			LeaveTypeDatabase leaveTypeDatabase,
			RazorViewToStringRenderer razorViewToStringRenderer)
		{
			_translationCache = translationCache;
			_appSettings = appSettings;
			_userDatabase = userDatabase;
			_leaveTypeDatabase = leaveTypeDatabase;
			_razorViewToStringRenderer = razorViewToStringRenderer;
		}

		/// <summary>
		/// Tells the approver that a new request waits for them; the link points at the approval
		/// page for this leave, and no placeholder values are passed, so the message key is used as
		/// it stands.
		/// </summary>
		public CreateNotification CreateNewLeaveNotification(Leave leave)
		{
			// An approver is required because the notification is addressed to ApproverId; the
			// explicit guard fails before any object is built.
			if (!leave.ApproverId.HasValue)
			{
				throw new InvalidOperationException();
			}

			return CreateNotification.User(
				leave.ApproverId.Value,
				$"approveLeave/{leave.Id}",
				"info",
				"private/personal/leave-requests",
				"notifications.newLeaveApprovalRequestMessage",
				null);
		}

		/// <summary>
		/// Same recipient, link, severity and route as a new request; only the message key differs,
		/// so the approver sees that a deletion is being asked for.
		/// </summary>
		public CreateNotification CreateNewLeaveDeleteRequestNotification(Leave leave)
		{
			if (!leave.ApproverId.HasValue)
			{
				throw new InvalidOperationException();
			}

			return CreateNotification.User(
				leave.ApproverId.Value,
				$"approveLeave/{leave.Id}",
				"info",
				"private/personal/leave-requests",
				"notifications.newLeaveDeleteRequestMessage",
				null);
		}

		/// <summary>
		/// Addressed to the leave owner (UserId), not the approver, so no approver check is needed;
		/// the dates fill the [from] and [to] tokens of the message.
		/// </summary>
		public CreateNotification CreateNewLeaveForOtherUserNotification(Leave leave)
		{
			// The display date format is read from a fresh settings snapshot on each call, so a
			// changed setting applies to the next notification built.
			var dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();

			return CreateNotification.User(
				leave.UserId,
				$"approveLeave/{leave.Id}",
				"info",
				"private/personal/leave-requests",
				"notifications.leaveCreatedForYou",
				new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
				{
					["[from]"] = leave.From.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[to]"] = leave.To.ToString(dateFormat, CultureInfo.InvariantCulture)
				}));
		}

		/// <summary>
		/// Counterpart of the created-for-other-user notification, differing only in the message
		/// key.
		/// </summary>
		public CreateNotification CreateUpdatedLeaveForOtherUserNotification(Leave leave)
		{
			var dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();

			return CreateNotification.User(
				leave.UserId,
				$"approveLeave/{leave.Id}",
				"info",
				"private/personal/leave-requests",
				"notifications.leaveUpdatedForYou",
				new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
				{
					["[from]"] = leave.From.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[to]"] = leave.To.ToString(dateFormat, CultureInfo.InvariantCulture)
				}));
		}

		/// <summary>
		/// Sent to the leave owner with a link to the leave itself and a null route; an approver
		/// must still be set even though its id is not part of the payload.
		/// </summary>
		public CreateNotification CreateLeaveApprovedNotification(Leave leave)
		{
			if (!leave.ApproverId.HasValue)
			{
				throw new InvalidOperationException();
			}

			var dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();

			return CreateNotification.User(
				leave.UserId,
				$"leave/{leave.Id}",
				"Info",
				null,
				"notifications.approvedLeave",
				new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
				{
					["[from]"] = leave.From.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[to]"] = leave.To.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[message]"] = null
				}));
		}

		/// <summary>
		/// Async because the reason label has to be looked up in the translation before the
		/// placeholder text can be built.
		/// </summary>
		public async Task<CreateNotification> CreateLeaveDeniedNotificationAsync(
			Leave leave,
			string approverNotes,
			CancellationToken cancellationToken)
		{
			if (!leave.ApproverId.HasValue)
			{
				throw new InvalidOperationException();
			}

			var dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();
			// ConfigureAwait(false) keeps the continuation off any captured context; the
			// translation is loaded even when approverNotes is null and the label goes unused.
			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

			// With approverNotes "Too busy" the [reasonMessage] value becomes a leading space, the
			// translated reason label, a space and "Too busy" in quotes; with null notes it is
			// empty, so the message text has nothing appended.
			return CreateNotification.User(
				leave.UserId,
				$"leave/{leave.Id}",
				"Info",
				null,
				"notifications.deniedLeave",
				new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
				{
					["[from]"] = leave.From.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[to]"] = leave.To.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[reasonMessage]"] = approverNotes != null
						? $" {translation.Mapper.GetValueOrDefault("notifications.reason")} \"{approverNotes}\""
						: string.Empty
				}));
		}

		/// <summary>
		/// Tells the owner their deletion request was granted, using the same from/to placeholders
		/// as the approved notice.
		/// </summary>
		public CreateNotification CreateLeaveDeleteApprovedNotification(Leave leave)
		{
			if (!leave.ApproverId.HasValue)
			{
				throw new InvalidOperationException();
			}

			var dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();

			return CreateNotification.User(
				leave.UserId,
				$"leave/{leave.Id}",
				"Info",
				null,
				"notifications.leaveDeleted",
				new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
				{
					["[from]"] = leave.From.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[to]"] = leave.To.ToString(dateFormat, CultureInfo.InvariantCulture)
				}));
		}

		/// <summary>
		/// Mirrors the denied notification, including the optional quoted reason, but with the key
		/// for a refused deletion.
		/// </summary>
		public async Task<CreateNotification> CreateLeaveDeleteDeniedNotificationAsync(
			Leave leave,
			string approverNotes,
			CancellationToken cancellationToken)
		{
			if (!leave.ApproverId.HasValue)
			{
				throw new InvalidOperationException();
			}

			var dateFormat = _appSettings.GetSnapshot().GetDisplayDateFormat();
			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

			return CreateNotification.User(
				leave.UserId,
				$"leave/{leave.Id}",
				"Info",
				null,
				"notifications.leaveDeleteDenied",
				new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
				{
					["[from]"] = leave.From.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[to]"] = leave.To.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[reasonMessage]"] = approverNotes != null
						? $" {translation.Mapper.GetValueOrDefault("notifications.reason")} \"{approverNotes}\""
						: string.Empty
				}));
		}

		/// <summary>
		/// Mails the approver about a new request. ApproverId must be set, because reading .Value
		/// on an empty nullable throws. The method returns null when the approver's username is not
		/// a mail address, so callers must handle a null result.
		/// </summary>
		public async Task<Mail> CreateNewLeaveMailAsync(Leave leave, CancellationToken cancellationToken)
		{
			var approvers = await _userDatabase.GetUsersAsync(cancellationToken, leave.ApproverId.Value).ConfigureAwait(false);
			// Single throws if the lookup returns no user or more than one, so an approver id with
			// no matching user fails here.
			var approver = approvers.Single();
			if (!approver.IsUsernameMail())
			{
				return null;
			}

			var appSettingsSnapshot = _appSettings.GetSnapshot();
			// The snapshot, translation, requester and leave type are only loaded after the early
			// return, so a recipient without a mail address costs a single lookup.
			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
			// The requester is loaded through the query API to get the display name that fills the
			// [user] token of the subject.
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(leave.UserId), cancellationToken)
				.ConfigureAwait(false);
			var user = users.Single();
			var leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

			// The subject is the translated subject with [user] replaced by the requester's name;
			// the heading and the two parts of the link sentence fall back to English when a key
			// is missing, and the link leads to the leave-requests page under the server URL.
			var viewModel = LeaveApprovalMailTemplateViewModel.Create(leave,
				translation.GetTranslatedMessageFromValues("leave.mail.newLeaveRequestSubject", new ReadOnlyDictionary<string, string>(new Dictionary<string, string>() { { "[user]", user.DisplayName } })),
				translation.Mapper.GetValueOrDefault("leave.newLeaveRequest") ?? "New leave request",
				null,
				null,
				translation,
				user.DisplayName,
				leaveType,
				appSettingsSnapshot.GetActualServerUrl() + "/private/personal/leave-requests",
				translation.Mapper.GetValueOrDefault("leave.mail.newLeaveRequestMessageWithUrlPart1") ?? "You can manage your leave request",
				translation.Mapper.GetValueOrDefault("leave.mail.newLeaveRequestMessageWithUrlLabelPart2") ?? "here."
			);

			var mail = new Mail();
			// The rendered HTML becomes the mail body; the view name must match the template
			// shared by every mail in this class.
			var viewString = _razorViewToStringRenderer.RenderViewToString("LeaveApprovalMailTemplate", viewModel);
			// MailAddress throws FormatException for a string it cannot parse, which the earlier
			// IsUsernameMail check is there to screen.
			mail.To.Add(new MailAddress(approver.Username));
			mail.From = new MailAddress(appSettingsSnapshot.GetFromMailAddressFromSettings());
			// Falls back to a fixed English subject when the view model carries none.
			mail.Subject = viewModel.Subject ?? "Leave approval";
			mail.HtmlContent = viewString;
			return mail;
		}

		/// <summary>
		/// Same flow as the new-request mail with the deletion subject and heading keys, while the
		/// link sentence reuses the new-request keys.
		/// </summary>
		public async Task<Mail> CreateNewLeaveDeleteRequestMailAsync(Leave leave, CancellationToken cancellationToken)
		{
			var approvers = await _userDatabase.GetUsersAsync(cancellationToken, leave.ApproverId.Value).ConfigureAwait(false);
			var approver = approvers.Single();
			if (!approver.IsUsernameMail())
			{
				return null;
			}

			var appSettingsSnapshot = _appSettings.GetSnapshot();
			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(leave.UserId), cancellationToken)
				.ConfigureAwait(false);
			var user = users.Single();
			var leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

			var viewModel = LeaveApprovalMailTemplateViewModel.Create(leave,
				translation.GetTranslatedMessageFromValues("leave.mail.newLeaveDeleteRequestSubject", new ReadOnlyDictionary<string, string>(new Dictionary<string, string>() { { "[user]", user.DisplayName } })),
				translation.Mapper.GetValueOrDefault("leave.newLeaveDeleteRequest") ?? "New request to delete leave",
				null,
				null,
				translation,
				user.DisplayName,
				leaveType,
				appSettingsSnapshot.GetActualServerUrl() + "/private/personal/leave-requests",
				translation.Mapper.GetValueOrDefault("leave.mail.newLeaveRequestMessageWithUrlPart1") ?? "You can manage your leave request",
				translation.Mapper.GetValueOrDefault("leave.mail.newLeaveRequestMessageWithUrlLabelPart2") ?? "here."
			);

			var mail = new Mail();
			var viewString = _razorViewToStringRenderer.RenderViewToString("LeaveApprovalMailTemplate", viewModel);
			mail.To.Add(new MailAddress(approver.Username));
			// The sender comes from the private helper below, which picks between two configured
			// addresses.
			mail.From = new MailAddress(GetFromMailAddressFromSettings(appSettingsSnapshot));
			mail.Subject = viewModel.Subject ?? "Leave approval";
			mail.HtmlContent = viewString;
			return mail;
		}

		/// <summary>
		/// Mails the leave owner. The subject string doubles as the heading, the flag argument is
		/// false, and there are no notes or link, so the template shows only the leave details.
		/// </summary>
		public async Task<Mail> CreateLeaveApprovedMailAsync(Leave leave, CancellationToken cancellationToken)
		{
			var users = await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId).ConfigureAwait(false);
			var user = users.Single();
			if (!user.IsUsernameMail())
			{
				return null;
			}

			var appSettingsSnapshot = _appSettings.GetSnapshot();
			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

			var leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

			// The null-conditional covers a null translation, and ?? covers a missing key; either
			// case yields the English subject.
			var subject = translation?.Mapper.GetValueOrDefault("leave.leaveRequestApproved") ?? "Leave request approved";
			var viewModel = LeaveApprovalMailTemplateViewModel.Create(leave, subject, subject, false, null, translation,
				user.DisplayName, leaveType, null, null, null);
			var mail = new Mail();
			var viewString = _razorViewToStringRenderer.RenderViewToString("LeaveApprovalMailTemplate", viewModel);
			mail.To.Add(new MailAddress(user.Username));
			mail.From = new MailAddress(GetFromMailAddressFromSettings(appSettingsSnapshot));
			mail.Subject = viewModel.Subject ?? "Leave approval";
			mail.HtmlContent = viewString;
			return mail;
		}

		/// <summary>
		/// Like the approved mail but passes approverNotes to the view model, so the template can
		/// show the approver's reason.
		/// </summary>
		public async Task<Mail> CreateLeaveDeniedMailAsync(Leave leave, string approverNotes, CancellationToken cancellationToken)
		{
			var users = await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId).ConfigureAwait(false);
			var user = users.Single();
			if (!user.IsUsernameMail())
			{
				return null;
			}

			var appSettingsSnapshot = _appSettings.GetSnapshot();
			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

			var leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

			var subject = translation?.Mapper.GetValueOrDefault("leave.leaveRequestDenied") ?? "Leave request denied";
			var viewModel = LeaveApprovalMailTemplateViewModel.Create(leave, subject, subject, false, approverNotes, translation,
				user.DisplayName, leaveType, null, null, null);
			var mail = new Mail();
			var viewString = _razorViewToStringRenderer.RenderViewToString("LeaveApprovalMailTemplate", viewModel);
			mail.To.Add(new MailAddress(user.Username));
			mail.From = new MailAddress(GetFromMailAddressFromSettings(appSettingsSnapshot));
			mail.Subject = viewModel.Subject ?? "Leave approval";
			mail.HtmlContent = viewString;
			return mail;
		}

		/// <summary>
		/// Owner mail for a granted deletion; no notes are passed.
		/// </summary>
		public async Task<Mail> CreateLeaveDeleteApprovedMailAsync(Leave leave, CancellationToken cancellationToken)
		{
			var users = await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId).ConfigureAwait(false);
			var user = users.Single();
			if (!user.IsUsernameMail())
			{
				return null;
			}

			var appSettingsSnapshot = _appSettings.GetSnapshot();
			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

			var leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

			var subject = translation?.Mapper.GetValueOrDefault("leave.leaveDeleted") ?? "Leave deleted";
			var viewModel = LeaveApprovalMailTemplateViewModel.Create(leave, subject, subject, false, null, translation,
				user.DisplayName, leaveType, null, null, null);
			var mail = new Mail();
			var viewString = _razorViewToStringRenderer.RenderViewToString("LeaveApprovalMailTemplate", viewModel);
			mail.To.Add(new MailAddress(user.Username));
			mail.From = new MailAddress(GetFromMailAddressFromSettings(appSettingsSnapshot));
			mail.Subject = viewModel.Subject ?? "Leave approval";
			mail.HtmlContent = viewString;
			return mail;
		}

		/// <summary>
		/// Owner mail for a refused deletion; approverNotes are passed through as in the denied
		/// mail.
		/// </summary>
		public async Task<Mail> CreateLeaveDeleteDeniedMailAsync(Leave leave, string approverNotes, CancellationToken cancellationToken)
		{
			var users = await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId).ConfigureAwait(false);
			var user = users.Single();
			if (!user.IsUsernameMail())
			{
				return null;
			}

			var appSettingsSnapshot = _appSettings.GetSnapshot();
			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

			var leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

			var subject = translation?.Mapper.GetValueOrDefault("leave.leaveDeleteRequestDenied") ?? "Request to delete leave denied";
			var viewModel = LeaveApprovalMailTemplateViewModel.Create(leave, subject, subject, false, approverNotes, translation,
				user.DisplayName, leaveType, null, null, null);
			var mail = new Mail();
			var viewString = _razorViewToStringRenderer.RenderViewToString("LeaveApprovalMailTemplate", viewModel);
			mail.To.Add(new MailAddress(user.Username));
			mail.From = new MailAddress(GetFromMailAddressFromSettings(appSettingsSnapshot));
			mail.Subject = viewModel.Subject ?? "Leave approval";
			mail.HtmlContent = viewString;
			return mail;
		}

		/// <summary>
		/// Mails the owner when a leave was created on their behalf. Settings and translation are
		/// loaded before the user check here, so they are fetched even when the method ends up
		/// returning null.
		/// </summary>
		public async Task<Mail> LeaveForOtherUserCreatedMailAsync(Leave leave, CancellationToken cancellationToken)
		{
			var appSettingsSnapshot = _appSettings.GetSnapshot();
			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
			var dateFormat = appSettingsSnapshot.GetDisplayDateFormat();

			var users = await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId).ConfigureAwait(false);
			var user = users.Single();
			if (!user.IsUsernameMail())
			{
				return null;
			}

			// The leave type is loaded only for the template, which shows it next to the dates.
			var leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

			// The translated text for the notification key is used as the template, and its [from]
			// and [to] tokens are replaced with dates in the display format. The English fallback
			// has no such tokens, so in that case the message carries no dates.
			var message = translation.GetTranslatedMessageFromValues(
				translation?.Mapper.GetValueOrDefault("notifications.leaveCreatedForYou") ??
				"Leave created for you", new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
				{
					["[from]"] = leave.From.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[to]"] = leave.To.ToString(dateFormat, CultureInfo.InvariantCulture)
				}));

			// The filled message serves as both subject and heading.
			var viewModel = LeaveApprovalMailTemplateViewModel.Create(leave, message, message, false, null, translation,
				user.DisplayName, leaveType, null, null, null);
			var mail = new Mail();
			var viewString = _razorViewToStringRenderer.RenderViewToString("LeaveApprovalMailTemplate", viewModel);
			mail.To.Add(new MailAddress(user.Username));
			mail.From = new MailAddress(GetFromMailAddressFromSettings(appSettingsSnapshot));
			mail.Subject = viewModel.Subject ?? "Leave approval";
			mail.HtmlContent = viewString;
			return mail;
		}

		/// <summary>
		/// Counterpart of the created mail, using the updated-for-you key and English fallback.
		/// </summary>
		public async Task<Mail> LeaveForOtherUserUpdatedMailAsync(Leave leave, CancellationToken cancellationToken)
		{
			var appSettingsSnapshot = _appSettings.GetSnapshot();
			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
			var dateFormat = appSettingsSnapshot.GetDisplayDateFormat();

			var users = await _userDatabase.GetUsersAsync(cancellationToken, leave.UserId).ConfigureAwait(false);
			var user = users.Single();
			if (!user.IsUsernameMail())
			{
				return null;
			}

			var leaveType = await _leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);

			var message = translation.GetTranslatedMessageFromValues(
				translation?.Mapper.GetValueOrDefault("notifications.leaveUpdatedForYou") ??
				"Leave updated for you", new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
				{
					["[from]"] = leave.From.ToString(dateFormat, CultureInfo.InvariantCulture),
					["[to]"] = leave.To.ToString(dateFormat, CultureInfo.InvariantCulture)
				}));

			var viewModel = LeaveApprovalMailTemplateViewModel.Create(leave, message, message, false, null, translation,
				user.DisplayName, leaveType, null, null, null);
			var mail = new Mail();
			var viewString = _razorViewToStringRenderer.RenderViewToString("LeaveApprovalMailTemplate", viewModel);
			mail.To.Add(new MailAddress(user.Username));
			mail.From = new MailAddress(GetFromMailAddressFromSettings(appSettingsSnapshot));
			mail.Subject = viewModel.Subject ?? "Leave approval";
			mail.HtmlContent = viewString;
			return mail;
		}

		/// <summary>
		/// Chooses the sender address for the mails that call it, based on which SMTP provider the
		/// settings name.
		/// </summary>
		private string GetFromMailAddressFromSettings(IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			// With provider id 0 the configured from address is used; for any other id the SMTP
			// account username serves as sender.
			var email = appSettingsSnapshot.GetEmailSmtpProviderId() == 0 ? appSettingsSnapshot.GetEmailFromAddress() : appSettingsSnapshot.GetEmailUsername();
			// A null or empty configured value falls back to a fixed no-reply address, so
			// MailAddress never receives an empty string from here.
			return !string.IsNullOrEmpty(email) ? email : "noreply@mailer.example";
		}
	}
}
