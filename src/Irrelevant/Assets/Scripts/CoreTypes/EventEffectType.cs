/*
 * Enum of effects a game event can apply; unlike its sibling enums it has no Num count member at
 * the end.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;


namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public enum EventEffectType
    {
        DamageBuildings, DamageWalls, KillPopulation, KillAnimals, KillSoldiers, SinkShips, KillCharacter, ArmyReadiness,
        PreventMovement, PeasantUnrest, NobleUnrest, GlobalPeasantUnrest, GlobalNobleUnrest, GrainProduction
    }

}
