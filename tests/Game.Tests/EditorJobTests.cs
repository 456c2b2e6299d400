using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.TestHelpers;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The dev menu and the editors it opens, as a developer uses them in the started game.</summary>
	static class Dev
	{
		/// <summary>Ctrl+Alt+D.</summary>
		public static void ToggleMenu()
		{
			CtrlAlt(KeyCode.D);
		}

		public static void CtrlAlt(KeyCode key)
		{
			Input.SetKey(KeyCode.LeftControl, true);
			Input.SetKey(KeyCode.LeftAlt, true);
			Gui.Key(key);
			Input.SetKey(KeyCode.LeftControl, false);
			Input.SetKey(KeyCode.LeftAlt, false);
			UnityHost.RunFrame();
		}

		/// <summary>The file dialog's entry for a file of its folder.</summary>
		public static void PickFile(string path)
		{
			string[] files = Directory.GetFiles(Path.GetDirectoryName(path), "*" + Path.GetExtension(path));
			Gui.Click(100f, 87f + 25f * System.Array.IndexOf(files, path));
		}

		/// <summary>The terrain of every square, by its map colour.</summary>
		public static int[] MapColors()
		{
			SMap map = SMap.Current;
			return Enumerable.Range(0, map.Width * map.Height).Select(i => map.GetTerrain(i % map.Width, i / map.Width).MapColor).ToArray();
		}

		/// <summary>A tap on the map at a screen point, after the double-tap interval has passed since the last click.</summary>
		public static void Tap(Vector3 screenPos)
		{
			Thread.Sleep(350);
			Input.mousePosition = screenPos;
			Input.SetMouseButton(0, true);
			UnityHost.RunFrame();
			Input.SetMouseButton(0, false);
			UnityHost.RunFrame();
		}

		/// <summary>The file dialog's Save or Open button.</summary>
		public static void ConfirmFileDialog()
		{
			Gui.Click(100f, 415f);
		}
	}

	[Collection("Game")]
	public class DevMenuJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public DevMenuJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void CtrlAltDHidesAndShowsTheMenuWhoseButtonsOpenAnEditorAndQuit() => game.Run(() =>
		{
			Dev.ToggleMenu();
			Gui.Click(360f, 50f);   // Map Editor, while hidden
			Assert.False(MapEditor.Active);
			Dev.ToggleMenu();
			Gui.Click(360f, 50f);
			Assert.True(MapEditor.Active);
			Assert.False(GameController.InGame);

			Gui.Click(20f, 232f);   // the map editor's Exit Editor
			Assert.False(MapEditor.Active);
			Assert.True(GameController.InGame);

			Gui.Click(360f, 144f);  // Quit Game
			Assert.True(UnityHost.QuitRequested);
			Assert.Empty(StartedGame.Errors);
		});
	}

	[Collection("Game")]
	public class ActionTestJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public ActionTestJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void AStackSelectedInTheActionTestAdvancesHaltsReformsAndItsClosedPaletteTakesNoClicks() => game.Run(() =>
		{
			UnitStack stack = UnitStack.Stacks.First(s => !s.InGarrison);
			Vector3 world = SMap.SquareCenterToWorld(stack.LastMapPos);
			CameraController.Instance.LookAt(world, Vector3.zero, 300f, true);	// close enough for its soldiers to march
			Gui.Click(360f, 94f);    // Action Test
			Dev.Tap(Camera.main.WorldToScreenPoint(world));
			GameUnit unit = stack.Units[0];
			Vector2 start = unit.WorldPos2;

			Gui.Click(100f, 270f);   // Advance
			Assert.Equal(64f, Vector2.Dot(unit.Destination.Pos2 - start, GameUtils.FacingToVec2(unit.Facing)), 1);
			Gui.Click(100f, 434f);   // Turn180: facing more than 90 degrees off east, where a zero-length move turned about
			for (int i = 0; i < 600 && unit.CurrentAction != UnitAction.Idle; i++)
				UnityHost.RunFrame();
			// Idle halts the marching unit where it is, as it faces; FormUp reforms it in place.
			foreach (float y in new[] { 229f, 516f })
			{
				Gui.Click(100f, 270f);   // Advance
				Inspector.Frames(60);
				Vector2 halted = unit.WorldPos2;
				float facing = unit.Facing;
				Gui.Click(100f, y);
				Assert.Equal(y == 229f ? UnitAction.Advance : UnitAction.FormUp, unit.CurrentAction);
				for (int i = 0; i < 600 && unit.CurrentAction != UnitAction.Idle; i++)
				{
					UnityHost.RunFrame();
					Assert.True(Mathf.Abs(Mathf.DeltaAngle(unit.Facing, facing)) < 45f);	// no turn about
				}
				Assert.True((unit.WorldPos2 - halted).magnitude < 1f);
			}

			// The palette shows rows down to y 558; the last two come up with the wheel turned over it
			// (above the console window's own scroll views).
			var tester = Object.FindObjectOfType<DrillTester>();
			Gui.Click(100f, 580f);
			Assert.Equal(UnitAction.FormUp, Inspector.Get<UnitAction>(tester, "selectedAction"));
			Gui.Send(new Event { type = EventType.ScrollWheel, mousePosition = new Vector2(100f, 230f), delta = new Vector2(0f, 6f) });
			Gui.Click(100f, 480f);
			Assert.Equal(UnitAction.ComplexMove, Inspector.Get<UnitAction>(tester, "selectedAction"));
			Gui.Click(100f, 520f);
			Assert.Equal(UnitAction.ChangeFormation, Inspector.Get<UnitAction>(tester, "selectedAction"));

			Gui.Click(75f, 182f);    // Exit Editor
			Assert.False(DrillTester.Active);
			Gui.Click(360f, 50f);    // Map Editor
			Gui.Click(60f, 172f);    // its Import from Image, where the palette's Exit Editor was
			Assert.False(GameController.InGame);
			Assert.Empty(StartedGame.Errors);
		});
	}

	[Collection("Game")]
	public class MapEditorJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public MapEditorJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void TerrainPaintedByTapIsUndoneRedoneSavedLoadedExportedAndImportedBack() => game.Run(() =>
		{
			// The file dialog opens in the working folder (the tests' output folder); the export goes to the saved games.
			File.Delete("ChinaEdited.bytes");
			string png = Path.Combine(PathConfigManager.SaveGameFolder, "ChinaEdited.png");
			File.Delete(png);
			Gui.Click(360f, 50f);   // Map Editor
			var screenPos = new Vector3(800f, 400f, 0f);
			SPos square = SMap.Current.GetRayIntersectionSquare(Camera.main.ScreenPointToRay(screenPos));
			TerrainType before = SMap.Current.GetTerrain(square), brush = TerrainType.DefaultTypes[1];
			Assert.NotSame(before, brush);

			Dev.Tap(screenPos);
			Assert.Same(brush, SMap.Current.GetTerrain(square));
			Gui.Click(1080f, 640f);  // Undo
			Assert.Same(before, SMap.Current.GetTerrain(square));
			Gui.Click(1080f, 670f);  // Redo
			Assert.Same(brush, SMap.Current.GetTerrain(square));

			Gui.Click(60f, 112f);    // Save Map: the dialog offers the map's name
			Gui.Click(100f, 377f);   // its file name field
			Gui.Type("Edited");
			Dev.ConfirmFileDialog();
			Assert.True(File.Exists("ChinaEdited.bytes"));
			Gui.Click(60f, 142f);    // Load Map
			Dev.PickFile(Path.Combine(".", "ChinaEdited.bytes"));
			Dev.ConfirmFileDialog();
			Assert.Equal("ChinaEdited.bytes", SMap.Current.Name);
			Assert.Same(brush, SMap.Current.GetTerrain(square));

			Gui.Click(60f, 202f);    // Export to Image
			Gui.Click(60f, 202f);    // again, over the first image
			Texture2D image = Texture2D.LoadPngFile(png);
			Assert.Equal(SMap.Current.Width, image.width);
			Color32 pixel = image.GetPixel(square.X, square.Y);
			Assert.Equal(brush.MapColor, pixel.r << 16 | pixel.g << 8 | pixel.b);

			int[] exported = Dev.MapColors();
			Gui.Click(60f, 52f);     // Clear Map: all in the brush's terrain
			Assert.NotEqual(exported, Dev.MapColors());
			Gui.Click(60f, 172f);    // Import from Image: the dialog opens where the export went
			Dev.PickFile(png);
			Dev.ConfirmFileDialog();
			Assert.Equal(exported, Dev.MapColors());
			Assert.Empty(StartedGame.Errors);
		});

		/// <summary>
		/// A map file whose width is corrupt (its top byte set, so the width reads negative) fails to
		/// load: the error is logged and the editor goes on with the map it had, whose squares a tap paints.
		/// </summary>
		[Fact]
		public void AMapFileThatFailsToLoadIsReportedAndTheEditorKeepsItsMap() => new StartedGame().Run(() =>
		{
			File.Delete("ChinaCorrupt.bytes");
			Gui.Click(360f, 50f);   // Map Editor
			SMap map = SMap.Current;
			Gui.Click(60f, 112f);    // Save Map
			Gui.Click(100f, 377f);
			Gui.Type("Corrupt");
			Dev.ConfirmFileDialog();
			byte[] bytes = File.ReadAllBytes("ChinaCorrupt.bytes");
			byte[] size = System.BitConverter.GetBytes(map.Width).Concat(System.BitConverter.GetBytes(map.Height)).ToArray();
			int at = Enumerable.Range(0, bytes.Length - size.Length).First(i => bytes.Skip(i).Take(size.Length).SequenceEqual(size));
			bytes[at + 3] = 0xFF;
			File.WriteAllBytes("ChinaCorrupt.bytes", bytes);

			Gui.Click(60f, 142f);    // Load Map
			Dev.PickFile(Path.Combine(".", "ChinaCorrupt.bytes"));
			Dev.ConfirmFileDialog();
			Assert.Contains(StartedGame.Errors, e => e.Contains("ChinaCorrupt.bytes"));
			Assert.Same(map, SMap.Current);
			var screenPos = new Vector3(800f, 400f, 0f);
			SPos square = map.GetRayIntersectionSquare(Camera.main.ScreenPointToRay(screenPos));
			Dev.Tap(screenPos);
			Assert.Same(TerrainType.DefaultTypes[1], map.GetTerrain(square));
		});
	}

	[Collection("Game")]
	public class ObjectEditorJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public ObjectEditorJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void AUnitPlacedByTapMakesAStackThatTheSavedObjectsHold() => game.Run(() =>
		{
			// The file dialog opens in the default scenario folder, under the tests' output folder here.
			string saved = Path.Combine(PathConfigManager.DefaultScenarioFolder, "DefaultObjects.xml");
			File.Delete(saved);
			// Far enough that soldiers show as banners: the soldier models are not among the views.
			CameraController.Instance.LookAt(SMap.SquareCenterToWorld(new SPos(50, 60)), Vector3.zero, 1500f, true);
			Gui.Click(360f, 72f);    // Object Editor
			Assert.True(ObjectEditor.Active);
			Gui.Click(200f, 82f);    // Units: the first unit type is chosen
			var screenPos = new Vector3(800f, 400f, 0f);
			SPos square = SMap.Current.GetRayIntersectionSquare(Camera.main.ScreenPointToRay(screenPos));
			Assert.Null(UnitStack.GetStackAt(square));

			Dev.Tap(screenPos);
			UnitStack stack = UnitStack.GetStackAt(square);
			Assert.NotNull(stack);
			string unitType = Assert.Single(stack.Units).UnitType.ID;

			Gui.Click(60f, 82f);     // Save Objects
			Dev.ConfirmFileDialog();
			string xml = File.ReadAllText(saved);
			Assert.Contains("<Force X = \"" + square.X + "\" Y = \"" + square.Y + "\"", xml);
			Assert.Contains("<Unit Type = \"" + unitType + "\"/>", xml);
			Gui.Click(60f, 142f);    // Exit Editor
			Assert.False(ObjectEditor.Active);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void ATownAtTheDefaultWallLevelAndAResourceAreClearedAndLoadedBack() => game.Run(() =>
		{
			string saved = Path.Combine(PathConfigManager.DefaultScenarioFolder, "DefaultObjects.xml");
			File.Delete(saved);
			Gui.Click(360f, 72f);    // Object Editor
			Vector3 townPos = new Vector3(800f, 400f, 0f), resourcePos = new Vector3(1000f, 300f, 0f);
			SPos townSquare = SMap.Current.GetRayIntersectionSquare(Camera.main.ScreenPointToRay(townPos));
			SPos resourceSquare = SMap.Current.GetRayIntersectionSquare(Camera.main.ScreenPointToRay(resourcePos));

			Gui.Click(200f, 52f);    // Settlements: the first type, at wall level 2
			Gui.Click(60f, 622f);    // Moat
			Dev.Tap(townPos);
			Settlement town = Settlement.Map.Get(townSquare);
			Assert.Equal(2, town.WallLevel);
			Assert.NotNull(town.Avatar);
			Assert.Equal("Settlements/Prefabs/Town Moat Base", town.Base.MeshData.ID);
			Gui.Click(200f, 142f);   // Resources: the first resource
			Dev.Tap(resourcePos);
			Assert.NotNull(MapResourceInstance.GetResourceInHex(resourceSquare));
			Gui.Click(200f, 172f);   // Misc Objects: the Signpost
			Gui.Click(100f, 270f);
			Dev.Tap(new Vector3(600f, 500f, 0f));
			Gui.Click(60f, 82f);     // Save Objects
			Dev.ConfirmFileDialog();

			Gui.Click(60f, 52f);     // Clear Objects
			Assert.Empty(Settlement.Settlements);
			Assert.Empty(UnitStack.Stacks);
			Assert.Empty(MapResourceInstance.Resources);
			Assert.Null(GameObject.Find("Signpost(Clone)"));
			Gui.Click(60f, 112f);    // Load Objects
			Dev.PickFile(saved);
			Dev.ConfirmFileDialog();
			Assert.Same(MapResource.Resources[0], MapResourceInstance.GetResourceInHex(resourceSquare).Resource);
			Assert.NotNull(GameObject.Find("Signpost(Clone)"));

			Gui.Click(60f, 52f);     // Clear Objects, then Save Objects: the file keeps none of them
			Gui.Click(60f, 82f);
			Dev.ConfirmFileDialog();
			string xml = File.ReadAllText(saved);
			Assert.DoesNotContain("<MapResource", xml);
			Assert.DoesNotContain("Signpost", xml);
			Assert.DoesNotContain("<Settlement", xml);
			Gui.Click(60f, 142f);    // Exit Editor
			Assert.Empty(StartedGame.Errors);
		});
	}

	[Collection("Game")]
	public class MapEditorSeasonJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public MapEditorSeasonJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void TheMapEditorsWinterButtonSetsTheSeasonAndItsBrushSliderTheBrushSize() => game.Run(() =>
		{
			Gui.Click(360f, 50f);    // Map Editor
			var screenPos = new Vector3(800f, 400f, 0f);
			SPos square = SMap.Current.GetRayIntersectionSquare(Camera.main.ScreenPointToRay(screenPos));
			var corner = new SPos(square.X + 2, square.Y + 2);
			TerrainType before = SMap.Current.GetTerrain(corner);

			Gui.Click(1200f, 632f);  // Winter, the top button of the season column
			Gui.Click(177f, 656.5f); // the middle of the brush slider (5 at the top, 1 at the bottom): 3
			Dev.Tap(screenPos);

			Assert.Equal(SeasonType.Winter, GameWorldController.CurrentSeason);
			Assert.NotSame(before, SMap.Current.GetTerrain(corner));   // a brush of 3 paints a 5-square block
			Assert.Empty(StartedGame.Errors);
		});
	}

	[Collection("Game")]
	public class ObjectEditorSettingsJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public ObjectEditorSettingsJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void TheObjectEditorsWallLevelIsTypedForTheTownPlacedAndItsMiscObjectsAreTheTaggedOnes() => game.Run(() =>
		{
			Gui.Click(360f, 72f);    // Object Editor
			var editor = Object.FindObjectOfType<ObjectEditor>();
			Gui.Click(200f, 52f);    // Settlements
			Gui.Click(22f, 648f);    // the Wall Level field, which shows 2
			Gui.Key(KeyCode.Backspace);   // the field, one digit long, is empty: the level reads 0
			Assert.Equal(0, Inspector.Get<int>(editor, "WallLevel"));
			Gui.Key(KeyCode.Alpha3);      // goes in before the 0, and the field is cut to its one digit
			var townPos = new Vector3(1000f, 300f, 0f);
			Dev.Tap(townPos);
			Assert.Equal(3, Settlement.Map.Get(SMap.Current.GetRayIntersectionSquare(Camera.main.ScreenPointToRay(townPos))).WallLevel);

			Gui.Click(200f, 172f);   // Misc Objects
			Assert.Equal(new[] { "Shrine", "Signpost" }, Inspector.Get<List<string>>(editor, "itemNames"));
			Gui.Click(100f, 270f);   // Signpost
			Dev.Tap(new Vector3(800f, 400f, 0f));
			Assert.NotNull(GameObject.Find("Signpost(Clone)"));
			Assert.Empty(StartedGame.Errors);
		});
	}
}
