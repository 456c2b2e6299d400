using UnityEngine;
using ik.globalization;
using Debug = UnityEngine.Debug;

using RR = Irrelevant.Assets.Scripts.Data_Management.Terms;
using GTUtil = Irrelevant.Assets.Scripts.GameTypeUtilities;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public enum EventEffectType
    {
        /// <summary>
        /// Global entries apply to all settlements, while the others apply to a single target.
        /// </summary>
        DamageBuildings, DamageWalls, KillPopulation, KillAnimals, KillSoldiers, SinkShips, KillCharacter, ArmyReadiness,
        PreventMovement, PeasantUnrest, NobleUnrest, GlobalPeasantUnrest, GlobalNobleUnrest, GrainProduction
    }

}
