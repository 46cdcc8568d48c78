/*
 * Wires the setup web UI into the host. ConfigureSetupServices registers interactive server
 * components, points static web assets at the build output's manifest, and makes the loopback
 * sign-in the only scheme, with a fallback policy that requires role Admin. ConfigureSetupApp then
 * adds authentication, authorization and antiforgery middleware before mapping assets and
 * components. SetupSignInHandler signs in any request from a loopback address and gives no result
 * for others, so remote callers fail the fallback policy.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Setup.Pages;

namespace Oblatix.ManicTime.Server;

public partial class Program
{
    /// <summary>The static web assets (the Blazor script) of the build output, found from the server's own assembly name.</summary>
    private static readonly string StaticWebAssetsManifest = Path.Combine(AppContext.BaseDirectory, typeof(Program).Assembly.GetName().Name + ".staticwebassets");

    static partial void ConfigureSetupServices(WebApplicationBuilder builder)
    {
        // Both manifests come from StaticWebAssetsManifest: ".runtime.json" here and
        // ".endpoints.json" when mapping; an assembly named X gives X.staticwebassets.runtime.json
        // in the base directory.
        builder.WebHost.UseSetting(WebHostDefaults.StaticWebAssetsKey, StaticWebAssetsManifest + ".runtime.json");
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddCascadingAuthenticationState();
        builder.Services.AddAuthentication(SetupSignInHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, SetupSignInHandler>(SetupSignInHandler.SchemeName, null);
        // A fallback policy applies to every endpoint that has no authorization metadata of its
        // own, including the mapped components, so each request needs role Admin from the Setup
        // scheme.
        builder.Services.AddAuthorization(options => options.FallbackPolicy = new AuthorizationPolicyBuilder()
            .AddAuthenticationSchemes(SetupSignInHandler.SchemeName)
            .RequireRole(SetupSignInHandler.Role)
            .Build());
    }

    static partial void ConfigureSetupApp(WebApplication app)
    {
        // Authentication runs first so that authorization sees the user it set.
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseAntiforgery();
        app.MapStaticAssets(StaticWebAssetsManifest + ".endpoints.json");
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
    }
}

/// <summary>Setup mode's sign-in: the person at the server's own console (a loopback request) is the setup user, in role Admin.</summary>
public class SetupSignInHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Setup";
    public const string Role = "Admin";

    public SetupSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var address = Context.Connection.RemoteIpAddress;
        // A missing remote address counts as remote; NoResult leaves the request unauthenticated,
        // and the fallback policy then challenges it.
        if (address == null || !IPAddress.IsLoopback(address))
            return Task.FromResult(AuthenticateResult.NoResult());

        // Every loopback caller gets the same identity, name "setup" with role Admin, which is
        // exactly what the fallback policy asks for.
        var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "setup"), new Claim(ClaimTypes.Role, Role) }, SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}
