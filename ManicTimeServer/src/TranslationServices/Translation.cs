/*
 * Loads a language's translation file into a key-to-text dictionary and fills placeholders in its
 * messages. TranslationService reads the JSON file from the Translations folder under the
 * application's base directory, and falls back to the default language's file when the requested
 * one is missing. TranslationCache keeps the default-language Translation after the first read and
 * reads the file again only when asked to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.TranslationServices;

public class Translation
{
    public Translation(IReadOnlyDictionary<string, string> mapper)
    {
        Mapper = mapper;
    }

    /// <summary>Translation key to text.</summary>
    public IReadOnlyDictionary<string, string> Mapper { get; }

    /// <summary>The key's text with each placeholder (such as "[user]") replaced by its value.</summary>
    public string GetTranslatedMessageFromValues(string key, ReadOnlyDictionary<string, string> values)
    {
        // A key missing from the dictionary is returned as the message itself, so an untranslated
        // key still gives text rather than null.
        var message = Mapper.GetValueOrDefault(key) ?? key;
        if (values == null)
            return message;
        // Placeholders are replaced in the dictionary's enumeration order, each on the result of
        // the previous one, so a value that contains another placeholder may be replaced again.
        // Example: "Hi [user]" with {"[user]": "Ann"} gives "Hi Ann".
        foreach (var (placeholder, value) in values)
            message = message.Replace(placeholder, value);
        return message;
    }
}

/// <summary>Reads the translation files shipped in the Translations folder beside the server.</summary>
public class TranslationService
{
    public const string DefaultLanguage = "en";

    public async Task<Translation> GetTranslationWithoutInvoice(string language, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Translations");
        // A null language means the default. A language without a file also falls back to en.json,
        // and that file must exist or the read throws.
        var path = Path.Combine(folder, (language ?? DefaultLanguage) + ".json");
        if (!File.Exists(path))
            path = Path.Combine(folder, DefaultLanguage + ".json");
        var text = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        return new Translation(JsonConvert.DeserializeObject<Dictionary<string, string>>(text));
    }
}

/// <summary>The server's translation, read once.</summary>
public class TranslationCache
{
    private readonly TranslationService _translationService;
    private Translation _translation;

    public TranslationCache(TranslationService translationService)
    {
        _translationService = translationService;
    }

    public async Task<Translation> GetTranslationAsync(bool reload = false, CancellationToken cancellationToken = default)
    {
        // Always loads the default language; reload forces the file to be read again and replaces
        // the cached object.
        if (_translation == null || reload)
            _translation = await _translationService.GetTranslationWithoutInvoice(TranslationService.DefaultLanguage, cancellationToken).ConfigureAwait(false);
        return _translation;
    }
}
