/*
 * Declares the distinct reasons a shared code can yield nothing, one value per case.
 */
namespace SoldeZo.Kit;

/// <summary>Why <see cref="ShareCodec.Unpack"/> produced nothing - each one a different mistake the user can act on.</summary>
public enum ShareProblem
{
    Empty,
    NotACode,
    Broken,
    TooBig,
}
