/*
 * Enum of actions a whole unit can take; Num has value 11 and counts them.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;



namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    // Unit Actions
    public enum UnitAction
    {
        Idle, Advance, Charge, RunTo, Wheel, Turn180, Flee, FormUp, Shoot, ComplexMove, ChangeFormation, Num
    }
}
