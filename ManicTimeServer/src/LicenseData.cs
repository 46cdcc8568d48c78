/*
 * Models a license as a key (kind, product, edition) plus terms (enabled flag, optional expiry,
 * optional seat limit) and converts keys to and from text; LicenseState.Unlicensed pairs the empty
 * key with disabled terms.
 */
using System;

internal record LicenseState(LicenseKey Key, LicenseTerms Terms)
{
    public static readonly LicenseState Unlicensed = new(LicenseKey.Empty, new LicenseTerms(false, null, StateKeyProvider.qha(5)));
}

internal record LicenseTerms(bool IsEnabled, DateOnly? ExpiryDate, int? SeatLimit);

internal record LicenseKey(LicenseKind Kind, string Product, string Edition)
{
    /// <summary>
    /// Trims the positional argument; null stays null, so FormatKey's emptiness checks still catch
    /// it.
    /// </summary>
    public string Product { get; } = Product?.Trim();

    public string Edition { get; } = Edition?.Trim();

    public static LicenseKey Create(string product, string edition)
        => new(LicenseKind.Licensed, product, edition);

    public string FormatKey()
    {
        if (Kind == LicenseKind.None)
            return blo.qgu(11690);

        if (Kind == LicenseKind.Licensed && !string.IsNullOrEmpty(Product) && !string.IsNullOrEmpty(Edition))
            return string.Concat(Product, blo.qgu(11692), Edition);

        return string.Empty;
    }

    public static LicenseKey Parse(string license)
    {
        // Blank input yields null rather than Empty, so callers must tell "no key" apart from
        // "NONE".
        if (string.IsNullOrWhiteSpace(license))
            return null;

        if (license == "NONE")
            return new LicenseKey(LicenseKind.None, null, null);

        var terms = license.Split('-', StringSplitOptions.None);

        if (terms.Length < 2)
            return null;

        // Only the first two hyphen-separated pieces count: "Pro-Team-X" gives product Pro and
        // edition Team, and X is dropped.
        return new LicenseKey(LicenseKind.Licensed, terms[0], terms[1]);
    }

    public static readonly LicenseKey Empty = new(LicenseKind.None, null, null);
}

internal enum LicenseKind
{
    None,
    Licensed
}
