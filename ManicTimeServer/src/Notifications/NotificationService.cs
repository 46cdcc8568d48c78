/*
 * Defines the notification record and a service over a JSON store named Notifications.
 * DeleteAllForUser hands the store one update that removes every item belonging to the user.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>A notification for one user: its message is a translation key with values put into it.</summary>
public record CreateNotification(int UserId, string Key, string Type, string Url, string MessageTranslationKey, ReadOnlyDictionary<string, string> Values)
{
    /// <summary>
    /// Only forwards its arguments to the constructor, in the same order.
    /// </summary>
    public static CreateNotification User(int userId, string key, string type, string url, string messageTranslationKey, ReadOnlyDictionary<string, string> values)
        => new(userId, key, type, url, messageTranslationKey, values);
}

public class NotificationService
{
    private readonly JsonStore<CreateNotification> _store = new("Notifications");

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
        => _store.UpdateAsync(document => { document.Items.RemoveAll(a => a.UserId == userId); }, cancellationToken);
}
