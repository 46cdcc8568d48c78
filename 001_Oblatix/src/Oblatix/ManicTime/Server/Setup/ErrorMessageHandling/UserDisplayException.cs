using System;

namespace Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;

[Serializable]
public class UserDisplayException : Exception
{
    public string TranslationKey { get; }

    public UserDisplayException(string translationKey)
    {
        TranslationKey = translationKey;
    }

    public UserDisplayException(string message, string translationKey) : base(message)
    {
        TranslationKey = translationKey;
    }

    public UserDisplayException(string message, string translationKey, Exception inner) : base(message, inner)
    {
        TranslationKey = translationKey;
    }
}
