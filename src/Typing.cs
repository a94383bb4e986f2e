using SoldeZo.Adapters;

namespace SoldeZo;

/// <summary>
/// Tells another mod when the player is typing text into the game.
/// </summary>
public static class Typing
{
	/// <summary>
	/// Whether the player is typing text into the game right now.
	/// </summary>
	public static bool IsActive => TypingGate.IsActive;
}
