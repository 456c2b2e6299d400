/*
 * Two int-backed settlement enums: the focus for automatic management, where Num is 6 including
 * None, and the action taken on capture.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;

using Irrelevant.Assets.Scripts.CoreTypes;


namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	public enum AutoManageSetting : int
	{
		None,
		Growth,
		Income,
		Defense,
		Military,
		Culture,
		Num
	}

	public enum SettlementCaptureAction : int
	{
		Resolved,
		Occupy,
		Sack,
		Destroy,
		StartDestroying,
		Undecided
	}
}
