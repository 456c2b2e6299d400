/*
 * Enum of element states; Num comes after the thirteen actions and has value 13, so it works as
 * their count.
 */
using Debug=UnityEngine.Debug;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
    // Possible actions for an individual
    public enum ElementAction
    {
        Idle, Wait, Moving, ActionPath, Fight, BlockedFromCombat, Dying, Dead, FallingBack, Flee, Firing, Reloading, ActionTest, Num
    }
}
