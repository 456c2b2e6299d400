using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	[Collection("Game")]
	public class BattleTests : IClassFixture<GameWorldFixture>
	{
		/// <summary>A stack of infantry, as ScenarioTest.CreateTestStack fills one.</summary>
		static UnitStack AddStack(Player p, SPos pos, int numUnits)
		{
			var stack = new UnitStack(p, pos, null, false);
			UnitType infantry = UnitType.Types.Values.First(ut => !ut.Test && ut.MoveClass.Name == "Infantry");
			for (int i = 0; i < numUnits; i++)
				stack.AddUnit(new GameUnit(p, infantry, pos, -1));
			return stack;
		}

		/// <summary>
		/// A battle's soldier grid over hex (2, 2), world x 128..192, z 111..166, with a wall piece
		/// 2 deep facing north (+z) standing on the ground at (x, z).
		/// </summary>
		static BuildingCollisionObject AddWall(SoldierGridManager grid, float x, float z, float length, WallProxy.ReplacementInfo info = null)
		{
			var battle = new BattleInstance(new SPos(2, 2), true, false);
			var pos = new Vector3(x, HeightMapManager.GetHeightAtPoint(x, z), z);
			var bounds = new Bounds(new Vector3(0f, 2.5f, 0f), new Vector3(length, 5f, 2f));
			var wall = info == null ? new BuildingCollisionObject(battle, 0, pos, Quaternion.identity, bounds)
				: new BuildingCollisionObject(battle, 0, pos, Quaternion.identity, bounds, info);
			wall.AddToSoldierGrid(grid);
			return wall;
		}

		[Fact]
		public void FiringArcHoldsPointsWithinHalfTheArcEitherSideOfTheFacing()
		{
			var from = new Vector2(100f, 100f);
			Vector3 at30Right = new Vector3(125f, 0f, 143.3f), at60Left = new Vector3(56.7f, 0f, 125f);
			Assert.True(BattleUtils.PointInFiringArc(at30Right, from, 0f, 45f));
			Assert.False(BattleUtils.PointInFiringArc(at60Left, from, 0f, 45f));
			Assert.False(BattleUtils.PointInFiringArc(new Vector3(100f, 0f, 50f), from, 0f, 45f));
			// Across north: facing 350 still covers a point 30 degrees right of north.
			Assert.True(BattleUtils.PointInFiringArc(at30Right, from, 350f, 45f));
		}

		[Fact]
		public void TurnToFaceIsTheSignedTurnOntoTheNearEdgeOfTheTarget()
		{
			// A target of radius 10 at 100 covers asin(0.1) = 5.74 degrees either side of its direction.
			var pos = new Vector2(0f, 0f);
			Assert.Equal(84.26f, BattleUtils.MinTurnToFace(new Vector2(100f, 0f), 10f, pos, 0f), 2);
			Assert.Equal(-84.26f, BattleUtils.MinTurnToFace(new Vector2(-100f, 0f), 10f, pos, 0f), 2);
			Assert.Equal(0f, BattleUtils.MinTurnToFace(new Vector2(100f, 0f), 10f, pos, 86f));
		}

		[Fact]
		public void AttackDirectionsAreTheSidesOfTheTargetThatFaceTheAttacker()
		{
			GameWorldFixture.NewGame();
			UnitStack stack = AddStack(Player.Players[1], new SPos(5, 5), 2);
			var target = new BattleUnit(stack.Units[0], stack, null, false);
			var attacker = new BattleUnit(stack.Units[1], stack, null, true);
			target.Unit.WorldPos = new Vector3(300f, 0f, 300f);
			target.Unit.Facing = 0f;

			attacker.Unit.WorldPos = new Vector3(300f, 0f, 400f);
			Assert.Equal(DirBits.Front, BattleUtils.CalcPossibleAttackDirs(attacker, target));
			attacker.Unit.WorldPos = new Vector3(400f, 0f, 300f);
			Assert.Equal(DirBits.Right, BattleUtils.CalcPossibleAttackDirs(attacker, target));
			attacker.Unit.WorldPos = new Vector3(370f, 0f, 370f);
			Assert.Equal(DirBits.Front | DirBits.Right, BattleUtils.CalcPossibleAttackDirs(attacker, target));
			attacker.Unit.WorldPos = new Vector3(230f, 0f, 230f);
			Assert.Equal(DirBits.Rear | DirBits.Left, BattleUtils.CalcPossibleAttackDirs(attacker, target));
		}

		[Fact]
		public void SoldierGridFindsItemsInARadiusAndTheFirstOneAlongALine()
		{
			GameWorldFixture.NewGame();
			var grid = new SoldierGridManager();
			grid.AddHex(new SPos(2, 2));
			BuildingCollisionObject south = AddWall(grid, 150f, 130f, 10f);
			BuildingCollisionObject north = AddWall(grid, 150f, 150f, 10f);

			Assert.Equal(new CollidableItem[] { south }, grid.GetAllInRadius(new Vector2(150f, 128f), 3f));
			Assert.Empty(grid.GetAllInRadius(new Vector2(170f, 140f), 3f));

			float y = south.Pos3.y + 1f;
			Vector3 southEnd = new Vector3(150f, y, 115f), northEnd = new Vector3(150f, y, 160f);
			Assert.Same(south, grid.GetFirstIntersectionOnLine(southEnd, northEnd, null));
			Assert.Same(north, grid.GetFirstIntersectionOnLine(northEnd, southEnd, null));
			// Beside the walls, and above their tops, nothing is hit.
			Assert.Null(grid.GetFirstIntersectionOnLine(new Vector3(170f, y, 115f), new Vector3(170f, y, 160f), null));
			Vector3 high = new Vector3(0f, 10f, 0f);
			Assert.Null(grid.GetFirstIntersectionOnLine(southEnd + high, northEnd + high, null));
		}

		[Fact]
		public void AWallPieceJustPastTheCornerOfFourGridBlocksIsFoundThere()
		{
			GameWorldFixture.NewGame();
			// Blocks of the grid are 64 world units a side: hexes (1, 2) and (2, 2) bring in the four
			// blocks that meet at (128, 128).
			var grid = new SoldierGridManager();
			grid.AddHex(new SPos(1, 2));
			grid.AddHex(new SPos(2, 2));
			// A piece 1 long stands from x 127.8 to 128.8, z 128.3 to 130.3: its circles start in the
			// block west of the corner and reach over into the corner cell (128..130, 128..130).
			BuildingCollisionObject wall = AddWall(grid, 128.3f, 129.3f, 1f);

			Assert.Contains(wall, grid.GetAllInRadius(new Vector2(128.3f, 129f), 0.1f));
			// A shot from the east inside the corner cell hits it.
			float y = wall.Pos3.y + 1f;
			Assert.Same(wall, grid.GetFirstIntersectionOnLine(new Vector3(129.5f, y, 129f), new Vector3(128.1f, y, 129f), null));
		}

		[Fact]
		public void AWallShotDownToNoHitPointsFallsAndOpensItsPassableArea()
		{
			GameWorldFixture.NewGame();
			var grid = new SoldierGridManager();
			grid.AddHex(new SPos(2, 2));
			var info = new WallProxy.ReplacementInfo(WallProxy.WallPieceType.Wall, "Wall", 0, 0, 0) { HitPoints = 2 };
			BuildingCollisionObject wall = AddWall(grid, 150f, 140f, 20f, info);
			// The breach it leaves is 6 wide, in the middle of the piece.
			wall.SetPassableAreaIfDestroyed(new Bounds(Vector3.zero, new Vector3(6f, 1f, 2f)), wall.Pos3, Quaternion.identity, Vector3.one);
			ProjectileType ammo = ProjectileType.Types[0];
			ammo.BuildingDamage = 1;   // the data's arrows do no building damage

			Assert.False(wall.HitByMissile(null, ammo, wall.Pos3));
			Assert.False(wall.IsDestroyed);
			Assert.Contains(wall, grid.GetAllInRadius(new Vector2(150f, 140f), 1f));

			Assert.True(wall.HitByMissile(null, ammo, wall.Pos3));
			Assert.True(wall.IsDestroyed);
			Assert.Empty(grid.GetAllInRadius(new Vector2(150f, 140f), 1f));
			Assert.Contains(wall, grid.GetAllInRadius(new Vector2(158f, 140f), 1f));
		}

		[Fact]
		public void AQuickBattleReportRecordsTheWinningSide()
		{
			GameWorldFixture.NewGame();
			Player attacker = Player.Players[1], defender = Player.Players[2];
			UnitStack attackers = AddStack(attacker, new SPos(6, 6), 4);
			UnitStack defenders = AddStack(defender, new SPos(7, 6), 1);
			// As a turn and its order execution start.
			StatsRecorder.StoreStartOfTurn();
			HexAccessManager.Reset();

			// As BattleManager.CreateBattle makes a battle: the enemy joins first and defends.
			var battle = new BattleInstance(defenders.LastMapPos, false, true);
			battle.IncludeHex(attackers.LastMapPos);
			battle.AddStack(defenders);
			battle.AddStack(attackers);
			battle.CreateBattleReport();
			for (int i = 0; i < 5000 && !battle.Over; i++)
				battle.Update(1f / 15f);
			battle.PostBattle();

			BattleReportData report = battle.BattleReport;
			Assert.True(report.AttackerWon);
			Assert.False(report.DefenderWon);
			Assert.Equal(attacker.Index, report.PrimaryAttackerIndex);
			Assert.Equal(defender.Index, Assert.Single(report.DefenderStacks).PlayerID);
			BattleReportData.UnitData lost = Assert.Single(report.DefenderStacks[0].Units);
			Assert.True(lost.Losses > 0);
			Assert.Equal(lost.StartStrength - lost.Losses, lost.FinalStrength);
		}
	}
}
