using Oblatix.ManicTime.Server.TranslationServices;
using System;

namespace Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;

public static class ErrorMessageHelper
{
    public static string GetMessage(this Exception exception, Translation translation)
    {
        if (exception.GetType() != typeof(UserDisplayException))
        {
            return exception.Message;
        }

        return (exception as UserDisplayException) is not null ? translation.Mapper.GetValueOrDefault((exception as UserDisplayException).TranslationKey) : translation.Mapper.GetValueOrDefault("somethingWentWrong");
    }
}
