/*
 * Pack encodes text as UTF-8, deflates it, and writes the bytes as base-64 with `-` and `_` in
 * place of `+` and `/` and with the padding cut off, all behind the prefix. Unpack reverses each
 * step: it strips white space, finds the prefix followed by code characters, restores the padding
 * and inflates under a byte cap. Problems come back as a ShareProblem value instead of being
 * thrown. Only an empty prefix throws. EscapeField and UnescapeField percent-escape the characters
 * that would split a tab- and line-separated list.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace SoldeZo.Kit;

/// <summary>
/// A text list written down as a short string that can be copied from one computer and pasted into another.
/// </summary>
/// <remarks>
/// The string is the text as UTF-8, squeezed, turned into letters and digits and dashes and underscores, and put behind a mark of its own, so a pasted string says at once what it is. The dash and the underscore stand in for the usual base-64 plus and slash, so the string also survives being read as part of a file name or an address.
/// </remarks>
public static class ShareCodec
{
    /// <summary>The letters, digits, dashes and underscores a packed string is made of, as one captured group.</summary>
    private const string CodeChars = "([A-Za-z0-9_-]+)";

    /// <summary>
    /// Squeezes a short piece of text down into the string and sticks the mark on the front.
    /// </summary>
    /// <param name="prefix">The mark, to tell this mod's strings from another's.</param>
    public static string Pack(string prefix, string text)
    {
        CheckPrefix(prefix);
        using var zipped = new MemoryStream();
        // The last argument leaves `zipped` open, so its bytes can still be read once the deflate
        // stream has been disposed. Disposing it at the end of this block is what writes the final
        // compressed block.
        using (var deflate = new DeflateStream(zipped, CompressionLevel.Optimal, true))
        {
            // A null text packs the same as an empty one.
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            deflate.Write(bytes, 0, bytes.Length);
        }
        // The `=` padding is cut off here and restored on unpacking.
        return prefix + Convert.ToBase64String(zipped.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Opens a string that was pasted back into the text it came out of, whatever else came along with it.
    /// </summary>
    /// <remarks>
    /// The mark is what is looked for, because a pasted string usually comes with other text around it. All white space is taken out of what was pasted first, so a string broken over lines still reads. The pasted length is checked before anything is opened, and the opened length while it is opened.
    /// </remarks>
    /// <returns>The text that came out, or why there is no text to come out.</returns>
    public static (string? Text, ShareProblem? Problem) Unpack(string? pasted, string prefix, int maxPastedLength, int maxUnpackedBytes)
    {
        CheckPrefix(prefix);
        if (string.IsNullOrWhiteSpace(pasted)) return (null, ShareProblem.Empty);
        // The length is checked on the raw paste, white space included, before any pattern
        // matching is done.
        if (pasted.Length > maxPastedLength) return (null, ShareProblem.TooBig);

        string mark = Regex.Escape(prefix);
        // The first place the prefix appears with at least one code character after it wins. The
        // code ends at the first character outside the set.
        Match code = Regex.Match(Regex.Replace(pasted, @"\s+", ""), mark + CodeChars, RegexOptions.CultureInvariant);
        if (!code.Success) return (null, ShareProblem.NotACode);

        try
        {
            string base64 = code.Groups[1].Value.Replace('-', '+').Replace('_', '/');
            // The padding is put back to a multiple of four: a code of length 6 gets "==", and
            // length 8 gets none. A length that leaves 1 over gets three, which FromBase64String
            // rejects with FormatException, so it is reported as Broken.
            base64 += new string('=', (4 - base64.Length % 4) % 4);

            using var deflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress);
            using var unpacked = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The cap is checked before each write, so the opened bytes never exceed it. With
                // a cap of 100 bytes, the first 16 KB read that would pass it ends the unpacking
                // as TooBig.
                if (unpacked.Length + read > maxUnpackedBytes) return (null, ShareProblem.TooBig);
                unpacked.Write(buffer, 0, read);
            }
            return (Encoding.UTF8.GetString(unpacked.ToArray()), null);
        }
        catch (Exception ex) when (ex is FormatException or InvalidDataException)
        {
            return (null, ShareProblem.Broken);
        }
    }

    /// <summary>Escapes the percent sign, tabs and line breaks in a field, so it can sit in tab- and line-separated text.</summary>
    public static string EscapeField(string? value) =>
        (value ?? "").Replace("%", "%25").Replace("\t", "%09").Replace("\n", "%0A").Replace("\r", "%0D");

    /// <summary>Turns an escaped field back into what it was.</summary>
    public static string UnescapeField(string? value) =>
        (value ?? "").Replace("%0D", "\r").Replace("%0A", "\n").Replace("%09", "\t").Replace("%25", "%");

    private static void CheckPrefix(string prefix)
    {
        if (string.IsNullOrEmpty(prefix)) throw new ArgumentException("A share code needs a prefix.", nameof(prefix));
    }
}
