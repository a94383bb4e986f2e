/*
 * Builds a double-quoted JavaScript string literal from any text. It walks the text one character
 * at a time and escapes quotes, backslashes, control characters, '<' and the two Unicode line
 * separators.
 */
using System.Globalization;
using System.Text;

namespace SoldeZo.Web;

/// <summary>
/// Turns a string into one JavaScript string literal, for lines that carry text inside a snippet, which <see cref="WebUi"/> cannot give arguments.
/// Every special character is written out as escapes, so the text's own characters can never close the literal, or close the script tag it is inside either.
/// </summary>
public static class JsText
{
    private const char LineSeparator = '\u2028';
    private const char ParagraphSeparator = '\u2029';

    /// <summary>Quotes the text as a JavaScript double-quoted string literal; null gives an empty one.</summary>
    public static string Literal(string text)
    {
        // The starting capacity leaves room for the text and its two quotes; escapes grow the
        // builder past that.
        var literal = new StringBuilder((text?.Length ?? 0) + 2).Append('"');
        var source = text ?? "";
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            switch (c)
            {
                // Example: the text a"b becomes "a\"b" with the inner quote escaped.
                case '"' : literal.Append('\\').Append('"');  continue;
                case '\\': literal.Append('\\').Append('\\'); continue;
            }

            // Control characters, '<' (so the text cannot close a script tag) and the two separators
            // (which end a line in older JavaScript) are written as escapes.
            if (c < ' ' || c == '<' || c == LineSeparator || c == ParagraphSeparator)
            {
                literal.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                continue;
            }
            literal.Append(c);
        }
        return literal.Append('"').ToString();
    }
}
