/*
 * Turns an exception into text for the setup pages. An exception whose runtime type is exactly
 * UserDisplayException is shown as the translation stored under its TranslationKey. Any other
 * exception shows its own Message.
 */
using Oblatix.ManicTime.Server.TranslationServices;
using System;

namespace Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;

[Serializable]
public class UserDisplayException : Exception
{
    public string TranslationKey { get; }

    public UserDisplayException(string translationKey) 
        => TranslationKey = translationKey;
    
    public UserDisplayException(string message, string translationKey) 
        : base(message) 
        => TranslationKey = translationKey;
    
    public UserDisplayException(string message, string translationKey, Exception inner) 
        : base(message, inner) 
        => TranslationKey = translationKey;
}

public static class ErrorMessageHelper
{
    /// <summary>
    /// The check compares exact types, so a class derived from UserDisplayException takes the first
    /// branch and shows its raw Message instead of a translated text.
    /// </summary>
    public static string GetMessage(this Exception exception, Translation translation) 
        => exception.GetType() != typeof(UserDisplayException) 
            ? exception.Message 
            : exception is UserDisplayException userDisplayException 
                ? translation.Mapper.GetValueOrDefault(userDisplayException.TranslationKey) 
                : translation.Mapper.GetValueOrDefault("somethingWentWrong");
}
