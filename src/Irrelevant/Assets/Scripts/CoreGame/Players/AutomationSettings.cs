/*
 * Holds a player's automation options as plain public fields, with automated spending starting at
 * 0.5.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	public class AutomationSettings
	{
		public bool ManageTech;
		public bool ManageFarming;
		public float AutomanageSpending = 0.5f;
		public bool AutomanageNewSettlements;
	}
}
