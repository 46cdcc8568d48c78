using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int UserId);

public record Team(int TeamId, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
}

public class TeamDatabase
{
    private readonly JsonStore<Team> _store = new("Teams");

    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
        => (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToArray();

    /// <summary>Adds the team (handing out its id) or replaces the stored one; returns the stored team.</summary>
    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
        => _store.UpdateAsync(document =>
        {
            document.Items.RemoveAll(a => a.TeamId == team.TeamId);
            if (team.TeamId == 0)
                team = team with { TeamId = document.NewId() };
            document.Items.Add(team);
            return team;
        }, cancellationToken);
}
