using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control
{
	/// <summary>
	/// A piece of settlement defences as a target for the battle AI's shooters.
	/// </summary>
	public class BattleStructureTarget
	{
		public readonly BuildingCollisionObject TargetObject;

		public BattleStructureTarget(BuildingCollisionObject target)
		{
			TargetObject = target;
		}

		public Vector3 WorldPos => TargetObject.Pos3;
		public int InitialHitPoints => TargetObject.InitialHitPoints;
		public bool Burnable => TargetObject.Burnable;
		public string TargetName => (TargetObject.IsGate ? "Gate " : TargetObject.IsWall ? "Wall " : "Tower ") + TargetObject.Index;
	}
}
