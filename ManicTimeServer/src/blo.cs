#pragma warning disable CS8981 // the licence code names this class in lower case
using System;

/// <summary>The texts the licence code and its ciphers use.</summary>
internal static class blo
{
    /// <summary>
    /// An unknown id throws rather than returning null. The alphabet runs A to Z, then 2 to 7, so a
    /// character's index is its 5-bit value.
    /// </summary>
    internal static string qgu(int id) => id switch
    {
        9383 => "input",
        9403 => "Invalid Base32 character: ",
        9434 => "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567",
        11605 => "The key and the initialisation vector must be set first.",
        11690 => "NONE",
        11692 => "-",
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, null)
    };
}

/// <summary>The licence states' fixed terms.</summary>
internal static class StateKeyProvider
{
    /// <summary>The seat limit of a licence state: the number of seats it is given.</summary>
    internal static int? qha(int id) => id;
}
