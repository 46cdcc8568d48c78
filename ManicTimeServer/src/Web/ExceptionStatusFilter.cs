/*
 * Turns three exception types thrown in MVC actions into responses that carry the matching status
 * code and the exception message as the body, and marks those exceptions handled. Any other
 * exception is left untouched for the rest of the pipeline.
 */
using System.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>Answers NotFoundException 404, OperationValidationException 400 and SecurityException 403.</summary>
public class ExceptionStatusFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? status = context.Exception switch
        {
            NotFoundException => 404,
            OperationValidationException => 400,
            SecurityException => 403,
            _ => null
        };
        if (status == null)
            return;
        context.Result = new ObjectResult(context.Exception.Message) { StatusCode = status };
        context.ExceptionHandled = true;
    }
}
