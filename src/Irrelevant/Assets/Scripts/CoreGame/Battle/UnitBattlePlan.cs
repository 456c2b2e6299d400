/*
 * Byte-backed enum of battle plans a unit can follow.
 */
using UnityEngine;
using Debug=UnityEngine.Debug;


using CT = Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    // Battleplans. Enums must be adjacent.
	public enum UnitBattlePlan: byte
	{
		/// <summary>
		/// Num has value 9, the count of plans from Charge to Auto.
		/// </summary>
		Charge, Attack, Harass, Outflank, Ambush, Defend, Reserve, Withdraw, Auto, Num        
	}
}
