/*
 * Debug component that places a test settlement on the map square under the mouse each time Fire1
 * is released during a game. The inspector fields set its type, owner, roof, walls, towers and
 * moat. Clicks are ignored once maxNumToPlace settlements have been placed.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

internal class SettlementAtMouse : MonoBehaviour
{
	public string SettlementTypeName = "Chinese City";
	public bool UseMoat;
	public int WallLevel;
	public int WallTechLevel;
	public int TowerUpgradeLevel;
	public bool TiledRoof;
	public int PlayerNumber;

	private int numPlaced;
	private const int maxNumToPlace = 9999;

	public void Update()
	{
		if (!GameController.InGame)
			return;
		if (numPlaced >= maxNumToPlace)
			return;

		if (Input.GetButtonUp("Fire1"))
		{
			var map = SMap.Current;
			var ray = camera.ScreenPointToRay(Input.mousePosition);
			if (ray.direction.y >= 0)
				return; // never intersects due to pitch
			var square = map.GetRayIntersectionSquare(ray);
			if (!map.OnMap(square))
				return;
			// PlayerNumber must be a valid index into Player.Players.
			var p = Player.Players[PlayerNumber];
			var settlement = Settlement.PlaceTestSettlement(SettlementTypeName, p, square, TiledRoof, WallLevel, WallTechLevel, TowerUpgradeLevel, UseMoat);
			SettlementHelper.CreateAvatarIfVisible(settlement);
			numPlaced++;
		}
	}
}
