/*
 * Sets one battle time scale in four places in turn: the GameTimeManager property, the static
 * TimeManager, the max delta time, and a sync notice to countdown timers. Setting only some of
 * them would leave the game's parts running at different scales.
 */
using GameCore.HotUpdate.Battle.Logic;
using GameCore.Scripts;

namespace SoldeZo.Game;

/// <summary>
/// Sets the battle's time scale everywhere the game keeps it.
/// </summary>
public static class TimeScale
{
    public static void Hold(GameTimeManager time, float scale)
    {
        time.BattleTimeScale = scale;
        TimeManager.SetBattleTimeScale(scale);
        time.ApplyGmMaxDeltaTime(scale);
        time.NotifyCountDownTimerScaleSync();
    }
}
