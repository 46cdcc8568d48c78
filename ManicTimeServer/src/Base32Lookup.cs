/*
 * Maps each character of a string, ignoring case, to its index in a fixed alphabet, one byte per
 * character.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class Base32Lookup
{
    /// <summary>
    /// The first alphabet character maps to 0, the next to 1.
    /// </summary>
    private static readonly Dictionary<char, byte> Map = ((IEnumerable<char>)blo.qgu(9434))
        .Select((c, i) => new { Char = c, Value = (byte)i })
        .ToDictionary(x => x.Char, x => x.Value);

    public static byte[]? Decode(string? input)
    {
        if (input == null)
            return null;
        // Empty input yields an empty array.
        byte[] result = new byte[input.Length];
        for (int i = 0; i < result.Length; i++)
            result[i] = DecodeChar(input[i]);

        return result;
    }

    private static byte DecodeChar(char character)
    {
        // Characters outside the alphabet throw.
        if (!Map.TryGetValue(char.ToUpper(character), out var value))
            throw new ArgumentException($"{blo.qgu(9403)}{character}", blo.qgu(9383));

        return value;
    }
}
