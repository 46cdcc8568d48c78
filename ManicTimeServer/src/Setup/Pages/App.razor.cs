/*
 * Renders the whole setup HTML page from code. App writes the document shell and places Routes in
 * the body as an interactive server component. Because prerendering is off, the page content
 * appears only after the circuit connects. The framework script and two small helper functions
 * follow Routes in the body. Routes hands every address to the router, which renders the matched
 * page through AuthorizeRouteView, so each page's authorization attributes are checked before it
 * shows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Oblatix.ManicTime.Server.Setup.Pages
{
    /// <summary>The setup's HTML document; its pages run interactively on the server.</summary>
    public class App : ComponentBase
    {
        /// <summary>
        /// showPassword flips every element with class password-input between password and text
        /// type; load3Seconds waits 3000 ms and then navigates to the site's origin.
        /// </summary>
        private const string Scripts = @"<script>
        function showPassword() {
            document.querySelectorAll('.password-input').forEach(function (input) {
                input.type = input.type === 'password' ? 'text' : 'password';
            });
        }

        function load3Seconds() {
            setTimeout(function () { location.assign(location.origin); }, 3000);
        }
    </script>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
            builder.OpenElement(1, "html");
            builder.AddAttribute(2, "lang", "en");
            builder.AddMarkupContent(3, "<head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\"><base href=\"/\"><title>ManicTime Server setup</title></head>\r\n");
            builder.OpenElement(4, "body");
            builder.OpenComponent<Routes>(5);
            // With prerender false, the initial HTTP response holds only a placeholder, and Routes
            // renders once the interactive connection is up.
            builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
            builder.CloseComponent();
            builder.AddMarkupContent(6, "<script src=\"_framework/blazor.web.js\"></script>\r\n" + Scripts);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>Finds the setup page of the address; pages marked [Authorize] need the signed-in setup user.</summary>
    public class Routes : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Router>(0);
            builder.AddAttribute(1, "AppAssembly", typeof(Program).Assembly);
            // Found is called with the matched route data and returns a fragment that passes that
            // data on to AuthorizeRouteView.
            builder.AddAttribute(2, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => found =>
            {
                found.OpenComponent<AuthorizeRouteView>(3);
                found.AddAttribute(4, "RouteData", routeData);
                found.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
