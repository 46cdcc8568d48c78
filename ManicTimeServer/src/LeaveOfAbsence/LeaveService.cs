using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>A leave request of a user, approved or denied by its approver.</summary>
public record Leave(int Id, int UserId, int? ApproverId, DateTime From, DateTime To, int LeaveTypeId);

/// <summary>A kind of leave; in multitenant mode it belongs to the tenant that made it.</summary>
public record LeaveType(int Id, string Name, int? TenantUserId = null);

/// <summary>
/// Leaves live in the JSON store named "Leaves". Every change goes through UpdateAsync on the whole
/// document.
/// </summary>
public class LeaveService
{
    private readonly JsonStore<Leave> _store = new("Leaves");

    /// <summary>Removes the user's leaves and the user as approver of others' leaves.</summary>
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
        => _store.UpdateAsync(document =>
        {
            // The user's own leaves are removed first, so the rewrite below only touches leaves of
            // other users.
            document.Items.RemoveAll(a => a.UserId == userId);
            // Leaves this user approved are kept but lose their approver. Each match is replaced
            // by a changed copy, and the converted list is assigned back.
            document.Items = document.Items.ConvertAll(a => a.ApproverId == userId ? a with { ApproverId = null } : a);
        }, cancellationToken);
}

public class LeaveTypeDatabase
{
    private readonly JsonStore<LeaveType> _store = new("LeaveTypes");
    private readonly ITenantAccessor _tenantAccessor;

    public LeaveTypeDatabase(ITenantAccessor tenantAccessor)
    {
        _tenantAccessor = tenantAccessor;
    }

    /// <summary>
    /// Returns null when no leave type has this id. The lookup does not filter by tenant.
    /// </summary>
    public async Task<LeaveType> GetAsync(int leaveTypeId, CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false)).Find(a => a.Id == leaveTypeId);

    /// <summary>Removes the leave types of the current tenant.</summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        // With no current tenant this is null, so the leave types that have no TenantUserId are
        // the ones removed.
        var tenantUserId = _tenantAccessor.Tenant?.UserId;
        return _store.UpdateAsync(document => { document.Items.RemoveAll(a => a.TenantUserId == tenantUserId); }, cancellationToken);
    }
}
