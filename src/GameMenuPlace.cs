namespace SoldeZo;

/// <summary>Where in the game's menu a mod's button is put.</summary>
public enum GameMenuPlace
{
    /// <summary>At the top of the pause menu.</summary>
    PauseTop,
    /// <summary>At the bottom of the pause menu.</summary>
    PauseBottom,
    /// <summary>Among the title menu's buttons.</summary>
    Title,
}
