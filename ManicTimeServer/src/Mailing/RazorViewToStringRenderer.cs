/*
 * Renders a mail view to an HTML string outside any web request. It finds the view by its full
 * path, builds a bare HttpContext, action context and view data around the model, renders into a
 * StringWriter and returns the text.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>Renders the Razor views under Views/Mail (compiled into the server) to HTML.</summary>
public class RazorViewToStringRenderer
{
    private readonly IRazorViewEngine _viewEngine;
    private readonly ITempDataProvider _tempDataProvider;
    private readonly IServiceProvider _serviceProvider;

    public RazorViewToStringRenderer(IRazorViewEngine viewEngine, ITempDataProvider tempDataProvider, IServiceProvider serviceProvider)
    {
        _viewEngine = viewEngine;
        _tempDataProvider = tempDataProvider;
        _serviceProvider = serviceProvider;
    }

    public string RenderViewToString(string viewName, object model)
    {
        var path = $"/Views/Mail/{viewName}.cshtml";
        // The path is app-relative and isMainPage is true, so no view locations are searched; a
        // missing view throws.
        var viewResult = _viewEngine.GetView(null, path, true);
        if (!viewResult.Success)
            throw new InvalidOperationException($"Mail view '{path}' was not found.");

        // RequestServices is set so that services the view injects come from the server's
        // provider.
        var httpContext = new DefaultHttpContext { RequestServices = _serviceProvider };
        var actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());
        var viewData = new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model };
        using var writer = new StringWriter();
        var viewContext = new ViewContext(actionContext, viewResult.View, viewData,
            new TempDataDictionary(httpContext, _tempDataProvider), writer, new HtmlHelperOptions());
        // The method stays synchronous by waiting on RenderAsync, so the caller's thread is held
        // until the view has written everything.
        viewResult.View.RenderAsync(viewContext).GetAwaiter().GetResult();
        return writer.ToString();
    }
}
