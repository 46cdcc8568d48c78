/*
 * Makes BasicAuthenticationHandler the default authentication scheme, registered under its own
 * scheme name with no options to configure; it supplies the body of Program's partial
 * ConfigureSignIn method.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server;

public partial class Program
{
    static partial void ConfigureSignIn(WebApplicationBuilder builder)
    {
        builder.Services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
    }
}
