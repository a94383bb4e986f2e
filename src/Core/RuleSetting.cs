/*
 * Defines settings saved as text: Read gives the saved string, Write restores from it, and each
 * setting carries an Id and a Codec.
 */
namespace SoldeZo.Core;

/// <summary>A setting that can be saved as text and read back.</summary>
internal interface IRuleSetting
{
    string Id { get; }

    RuleCodec Codec { get; }

    string Read();

    void Write(string serialized);
}

/// <summary>
/// How a <see cref="IRuleSetting"/>'s value comes out as text, and what that text can be read
/// back as.
/// </summary>
internal enum RuleKind
{
    Bool,
    Int,
    Float,
    Choice,
    NumberText,
}
