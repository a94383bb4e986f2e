/*
 * Maps a rule's serialized text to and from one integer for the panel's int control. For picks a
 * kind from the value type, TryEncode parses text into the integer, and TryDecode turns it back
 * into the codec's own spelling. Choices are stored as their index in the list, and floats and
 * number text as rounded thousandths. Encoding then decoding normalizes text: " 2.50 " becomes
 * 2500, then 2.5.
 */
using System.Globalization;

namespace SoldeZo.Core;

/// <summary>
/// One rule's value as the settings panel moves it -- bool / int / float / enum / listed words (or plain
/// number text) as an integer. Floats travel as thousandths, so the int control can carry them.
/// </summary>
internal sealed class RuleCodec
{
    /// <summary>
    /// A float is multiplied by this and rounded, so 0.001 is the finest step and 1.25 is stored as
    /// 1250.
    /// </summary>
    public const int FloatScale = 1000;

    /// <summary>
    /// The names of a Choice codec in index order, empty for the other kinds. For an enum they come
    /// from Enum.GetNames, so a stored index is a position in that list, not the member's numeric
    /// value.
    /// </summary>
    private readonly string[] _choices;

    /// <summary>
    /// The constructor is private, so instances come only from For.
    /// </summary>
    private RuleCodec(RuleKind kind, string[] choices)
    {
        Kind = kind;
        _choices = choices;
    }

    public RuleKind Kind { get; }

    public IReadOnlyList<string> Choices => _choices;

    /// <summary>The codec a rule's value type implies, or null when the panel cannot show it at all.</summary>
    public static RuleCodec? For(Type type, IReadOnlyList<string>? textChoices)
    {
        if (type == typeof(bool))
            return new RuleCodec(RuleKind.Bool, Array.Empty<string>());
        if (type == typeof(int))
            return new RuleCodec(RuleKind.Int, Array.Empty<string>());
        if (type == typeof(float) || type == typeof(double))
            return new RuleCodec(RuleKind.Float, Array.Empty<string>());
        // A flags enum is several names in one number, so it is not a single choice.
        if (type.IsEnum && !type.IsDefined(typeof(FlagsAttribute), inherit: false))
            return new RuleCodec(RuleKind.Choice, Enum.GetNames(type));
        // A string with a non-empty list of allowed words is a choice; without one it falls
        // through to number text.
        if (type == typeof(string) && textChoices != null && textChoices.Count > 0)
            return new RuleCodec(RuleKind.Choice, textChoices.ToArray());
        if (type == typeof(string))
            return new RuleCodec(RuleKind.NumberText, Array.Empty<string>());
        // Any other type, including a flags enum, gets no codec.
        return null;
    }

    /// <summary>The panel's integer for this serialized value -- false when its text is not what the rule's codec produces.</summary>
    public bool TryEncode(string? serialized, out int stored)
    {
        stored = 0;
        // Surrounding whitespace is trimmed, and null reads as empty text.
        string text = (serialized ?? "").Trim();
        switch (Kind)
        {
            case RuleKind.Bool:
                // bool.TryParse accepts true or false in any letter case; they are stored as 1 or
                // 0.
                if (!bool.TryParse(text, out bool b))
                    return false;
                stored = b ? 1 : 0;
                return true;
            case RuleKind.Int:
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out stored);
            case RuleKind.Float:
            case RuleKind.NumberText:
                // NaN and the infinities are refused because they have no integer form.
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ||
                    float.IsNaN(f) || float.IsInfinity(f))
                    return false;
                // The rounding is done in double: 2.5 becomes 2500, while 3000000 becomes 3e9,
                // which is above int.MaxValue, so encoding fails.
                double milli = Math.Round(f * (double)FloatScale);
                if (milli > int.MaxValue || milli < int.MinValue)
                    return false;
                stored = (int)milli;
                return true;
            default:
                // The match ignores case, so "high" finds "High", and the stored value is its
                // index.
                int index = Array.FindIndex(_choices, c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    return false;
                stored = index;
                return true;
        }
    }

    /// <summary>The serialized value for a panel integer -- false for one the control could not hold.</summary>
    public bool TryDecode(int stored, out string? serialized)
    {
        serialized = "";
        switch (Kind)
        {
            case RuleKind.Bool:
                // Only 0 and 1 are booleans; any other value is refused rather than read as true.
                if (stored != 0 && stored != 1)
                    return false;
                serialized = stored == 1 ? "true" : "false";
                return true;
            case RuleKind.Int:
                // Every int is a valid value for an Int rule.
                serialized = stored.ToString(CultureInfo.InvariantCulture);
                return true;
            case RuleKind.Float:
            case RuleKind.NumberText:
                // The integer is divided back and narrowed to float before printing, so 2500 gives
                // 2.5 and 1 gives 0.001.
                serialized = ((float)(stored / (double)FloatScale)).ToString(CultureInfo.InvariantCulture);
                return true;
            default:
                // An index out of range fails, so decoding never yields a word outside the list.
                if (stored < 0 || stored >= _choices.Length)
                    return false;
                serialized = _choices[stored];
                return true;
        }
    }
}
