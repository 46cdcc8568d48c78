/*
 * Renders only the Body fragment of the page it lays out, adding no markup of its own around it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Oblatix.ManicTime.Server.Setup.Pages.Layouts
{
    public class ExitLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddContent(0, Body);
        }
    }
}
