using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages;

/// <summary>One item of the setup overview.</summary>
public interface IConfigSummary
{
    /// <summary>
    /// When no token is passed it defaults to CancellationToken.None, which is never cancelled.
    /// </summary>
    Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken = default);
}

/// <summary>What the overview shows for one item; Action runs when its button is clicked.</summary>
public record ConfigSummaryViewModel(string Title, string Value, string Description, Action<NavigationManager> Action, string ButtonText, bool IsRequired);
