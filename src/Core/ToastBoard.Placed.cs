namespace SoldeZo.Core;

/// What one add did: the identifier a click will name and how fat its toast now is.
internal readonly record struct Placed(ToastId Id, int Count, bool IsMerge);
