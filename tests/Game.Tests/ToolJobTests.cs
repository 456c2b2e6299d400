/*
 * Tests of developer tool and scene helper components, each added to objects of the shared started
 * game. Each test runs frames through UnityHost and checks what the component did. Inspector reads
 * and writes private fields by reflection and advances frames. Most tests end by asserting that
 * StartedGame.Errors is empty. The fixture fills that list with every error and exception logged
 * in the run, so a logged error also fails the tests of the fixture that come later. Tools that
 * react to Fire1 are destroyed at the end so they don't react in later tests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment.Effects;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>What a scene's inspector sets on a script, and what an overlay shows, where the script keeps it to itself.</summary>
	static class Inspector
	{
		/// <summary>
		/// The field is looked up by exact name on the runtime type, public or not. Private fields
		/// declared on a base class are not found this way.
		/// </summary>
		public static void Set(object script, string field, object value)
		{
			script.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(script, value);
		}

		public static T Get<T>(object script, string field)
		{
			// T must be the field's exact type, since value types such as Rect are unboxed.
			return (T)script.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(script);
		}

		public static void Frames(int n)
		{
			// Each count is one UnityHost frame. At the fixture's 30 frames a second, 15 frames
			// are half a second.
			for (int i = 0; i < n; i++)
				UnityHost.RunFrame();
		}
	}

	/// <summary>The developers' test and tool components, each placed on an object of the started game as a scene would hold it.</summary>
	[Collection("Game")]
	public class ToolJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public ToolJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void CtrlAltBOpensTheBattleDebugWindowThatItsTitleBarMovesAndItsGripDraggedDownMakesTallerAndClosesIt() => game.Run(() =>
		{
			// Ctrl+Alt+B opens the window, and the second press at the end closes it.
			Dev.CtrlAlt(KeyCode.B);
			Inspector.Frames(5);
			var window = GameObject.Find("UIObject").GetComponent<BattleDebugWindow>();
			Assert.True(window.enabled);
			// Dragging the title bar from (300,90) to (400,150) moves the window by (100,60). The
			// expected (180,140) means it started at (80,80), 600 by 600.
			Gui.Send(new Event { type = EventType.MouseDown, mousePosition = new Vector2(300f, 90f) });   // its title bar
			Gui.Send(new Event { type = EventType.MouseDrag, mousePosition = new Vector2(400f, 150f) });
			Gui.Send(new Event { type = EventType.MouseUp, mousePosition = new Vector2(400f, 150f) });
			Assert.Equal(new Rect(180f, 140f, 600f, 600f), Inspector.Get<Rect>(window, "windowRect"));
			// The grip is dragged down by 30, from y 730 to 760, so the height goes from 600 to
			// 630.
			Gui.Send(new Event { type = EventType.MouseDown, mousePosition = new Vector2(770f, 730f) });	// its grip
			Gui.Send(new Event { type = EventType.MouseDrag, mousePosition = new Vector2(770f, 760f) });
			Gui.Send(new Event { type = EventType.MouseUp, mousePosition = new Vector2(770f, 760f) });
			Assert.Equal(630f, Inspector.Get<Rect>(window, "windowRect").height);
			Dev.CtrlAlt(KeyCode.B);
			Assert.False(window.enabled);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void CreatePanelsBuildsTheFrontEndPanelsWhoseNewGameButtonAnswers() => game.Run(() =>
		{
			var logged = new List<string>();
			// All log text is collected to catch the message from the New Game button.
			UnityHost.Logged += (text, type) => logged.Add(text);

			new GameObject("Front End").AddComponent<CreatePanels>();
			UnityHost.RunFrame();

			Transform main = GameObject.Find("Panel_FrontEndMain").transform, center = main.parent;
			Assert.Equal("Anchor CC", center.name);
			Assert.Same(Object.FindObjectOfType<UICamera>().transform, center.parent);
			Assert.False(center.gameObject.GetChildByName("Panel_FrontEndNewGame", false).activeSelf);
			Assert.False(center.gameObject.GetChildByName("Panel_FrontEndGameOptions", false).activeSelf);
			// The background panel sits 5 units further along z than its siblings.
			Assert.Equal(5f, center.gameObject.GetChildByName("Panel_FrontEndBG", false).transform.localPosition.z);
			UICamera.Notify(GameObject.Find("Image Button NewGame"), "OnClick", null);
			Assert.Contains("New Game Button Pressed", logged);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void MakePanelPrefabSavesTheLinksOutOfItsPanelByNameAndConnectsThemAgain() => game.Run(() =>
		{
			// The tween on a button inside Panel_Options points at Title under a separate root,
			// Panel_Main. SaveLinks records the link, and after it is cleared, ConnectLinks given
			// the roots must restore the same object.
			var panel = new GameObject("Panel_Options");
			var prefab = panel.AddComponent<MakePanelPrefab>();
			var button = new GameObject("Button Back");
			button.transform.parent = panel.transform;
			var play = button.AddComponent<UIPlayTween>();
			var main = new GameObject("Panel_Main");
			var title = new GameObject("Title");
			title.transform.parent = main.transform;
			play.tweenTarget = title;

			prefab.SaveLinks();
			play.tweenTarget = null;
			prefab.ConnectLinks(new List<GameObject> { main });

			Assert.Same(title, play.tweenTarget);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void AnimationTestMovesTheBonePartsOfItsSkeletonByTheTestClip() => game.Run(() =>
		{
			new GameObject("Animation Test").AddComponent<AnimationTest>();

			Inspector.Frames(15);   // half a second into the clip's quarter turn of the elbow

			Transform elbow = GameObject.Find("bone_Relbow").transform;
			// The z angle is compared at 0 decimal places, and the elbow's position must be within
			// 0.001.
			Assert.Equal(45f, elbow.rotation.eulerAngles.z, 0);
			Assert.True((new Vector3(0.3f, 1.6f, 0f) - elbow.position).magnitude < 0.001f);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void SpriteGenTestSetsUpItsSpriteCameraAndShowsTheSpritePage() => game.Run(() =>
		{
			var go = new GameObject("Sprite Gen");
			go.AddComponent<SpriteGenTest>();

			Inspector.Frames(3);

			Camera spriteCamera = go.camera;
			Assert.True(spriteCamera.orthographic);
			Assert.False(spriteCamera.enabled);
			// The culling mask is the single bit of the SpriteGenLayer layer.
			Assert.Equal(1 << LayerMask.NameToLayer("SpriteGenLayer"), spriteCamera.cullingMask);
			Assert.Equal(512, spriteCamera.targetTexture.width);
			Assert.Empty(StartedGame.Errors);
		});

		/// <summary>The view brought over the human's army, Fire1 released over the ground there; the ground point.</summary>
		static Vector3 ReleaseFire1()
		{
			// The view is brought over the ground at square 80,100, at the height map's height.
			// The ground point is then recomputed from the mouse ray, so the return value is the
			// point the tools derive from the same mouse position. Fire1 is held for one frame,
			// then two more frames let the release be handled.
			Vector3 ground = SMap.SquareCenterToWorld(new SPos(80, 100));
			ground.y = HeightMapManager.GetHeightAtPoint(ground.x, ground.z);
			CameraController.Instance.LookAt(ground, Vector3.zero, 200f, true);
			UnityHost.RunFrame();
			Input.mousePosition = Camera.main.WorldToScreenPoint(ground);
			ground = SMap.Current.GetRayIntersection(Camera.main.ScreenPointToRay(Input.mousePosition));
			Input.SetButton("Fire1", true);
			UnityHost.RunFrame();
			Input.SetButton("Fire1", false);
			Inspector.Frames(2);
			return ground;
		}

		/// <summary>The skinned models placed by the test components (the game's own have names).</summary>
		static SetBoneWeights[] Skinned()
		{
			// A GameObject made with no name is called "New Game Object", and that name marks the
			// models these tools create.
			return Object.FindObjectsOfType(typeof(SetBoneWeights)).Cast<SetBoneWeights>().Where(m => m.name == "New Game Object").ToArray();
		}

		[Fact]
		public void SkinningTestPlacesAnimatedSoldierModelsWhereFire1IsReleased() => game.Run(() =>
		{
			var test = new GameObject("Skinning Test").AddComponent<SkinningTest>();
			test.Soldier_Model = "Spearman";
			SetBoneWeights[] before = Skinned();

			Vector3 ground = ReleaseFire1();

			// Except removes the models left by earlier tests, so only this click's 100 are
			// counted.
			SetBoneWeights[] placed = Skinned().Except(before).ToArray();
			Assert.Equal(100, placed.Length);
			// One model must sit exactly on the click's x and z.
			Assert.Contains(placed, m => m.transform.position.x == ground.x && m.transform.position.z == ground.z);
			Assert.All(placed, m => Assert.NotNull(m.skeleton));
			Assert.All(placed, m => Assert.True(m.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0));
			Object.Destroy(test.gameObject);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void FormationAtMousePlacesRowsAndColumnsOfSoldierModelsWhereFire1IsReleased() => game.Run(() =>
		{
			var test = new GameObject("Formation Test").AddComponent<FormationAtMouse>();
			test.SoldierModelName = "Swordsman";

			Vector3 ground = ReleaseFire1();

			// Columns along x and rows along z, one apart, from the click.
			Vector3 first = GameObject.Find("Swordsman Inst0").transform.position, last = GameObject.Find("Swordsman Inst59").transform.position;
			Assert.Equal((ground.x, ground.z), (first.x, first.z));
			// Inst59 at +11 and +4 fits 12 columns. 59 % 12 = 11 gives the column and 59 / 12 = 4
			// gives the row.
			Assert.Equal((ground.x + 11f, ground.z + 4f), (last.x, last.z));
			Assert.True(GameObject.Find("Swordsman Inst59").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
			Object.Destroy(test.gameObject);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void LodFormationAtMousePlacesBlocksOfItsThreeModelsWhereFire1IsReleased() => game.Run(() =>
		{
			var test = new GameObject("LOD Formation Test").AddComponent<LodFormationAtMouse>();
			test.HighLODModel = "Spearman";
			test.MediumLODModel = "Swordsman";
			test.LowLODModel = "Spearman";
			test.NumMediumModels = 20;
			SetBoneWeights[] before = Skinned();

			ReleaseFire1();

			SetBoneWeights[] placed = Skinned().Except(before).ToArray();
			// Only the total across the three models is checked, not how it splits between them.
			Assert.Equal(120, placed.Length);
			Assert.All(placed, m => Assert.True(m.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0));
			Object.Destroy(test.gameObject);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void LodTestShowsTheCopyForTheCamerasDistance() => game.Run(() =>
		{
			var lods = new GameObject[4];
			for (int i = 0; i < 4; i++)
				lods[i] = new GameObject("Tower LOD" + (i + 1));
			var tower = new GameObject("Tower");
			LODTest lod = tower.AddComponent<LODTest>();
			lod.LOD1 = lods[0];
			lod.LOD2 = lods[1];
			lod.LOD3 = lods[2];
			lod.LOD4 = lods[3];
			Transform cam = Camera.main.transform;
			// The tower is placed 300 units ahead of the camera. After two frames the tower itself
			// is hidden and the LOD1 clone stands in its place.
			tower.transform.position = cam.position + cam.forward * 300f;

			Inspector.Frames(2);

			Assert.False(tower.activeSelf);
			GameObject shown = GameObject.Find("Tower LOD1(Clone)");
			Assert.Equal(tower.transform.position, shown.transform.position);
			// Moving the shown copy to 700 units hides it and shows the LOD3 copy.
			shown.transform.position = cam.position + cam.forward * 700f;
			Inspector.Frames(2);
			Assert.False(shown.activeSelf);
			Assert.True(GameObject.Find("Tower LOD3(Clone)").activeSelf);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void SettlementAtMousePlacesItsDefaultTypeWhereFire1IsReleased() => game.Run(() =>
		{
			var tool = Camera.main.gameObject.AddComponent<SettlementAtMouse>();
			var screenPos = new Vector3(800f, 400f, 0f);
			// The square is taken from the same ray the tool will use, so the settlement can be
			// looked up there after the click.
			SPos square = SMap.Current.GetRayIntersectionSquare(Camera.main.ScreenPointToRay(screenPos));
			Input.mousePosition = screenPos;

			Input.SetButton("Fire1", true);
			UnityHost.RunFrame();
			Input.SetButton("Fire1", false);
			UnityHost.RunFrame();

			Settlement placed = Settlement.Map.Get(square);
			Assert.Equal("Chinese City", placed.SettlementDescription.ID);
			Assert.Same(Player.Players[0], placed.Owner);
			Assert.True(StartedGame.Errors.Count == 0, string.Join("\n", StartedGame.Errors));
			Object.Destroy(tool);   // the other tools of this game take the next Fire1
		});

		[Fact]
		public void PointerInfoNamesTheSquareUnderTheMouseAndThePatchOverlayShowsThePatches() => game.Run(() =>
		{
			var pointer = Camera.main.gameObject.AddComponent<PointerInfo>();
			var patches = new GameObject("Patches").AddComponent<VisualizeMapPatches>();
			var screenPos = new Vector3(800f, 400f, 0f);
			SPos square = SMap.Current.GetRayIntersectionSquare(Camera.main.ScreenPointToRay(screenPos));
			Input.mousePosition = screenPos;

			Inspector.Frames(2);

			// The tooltip must begin with "x, y", a newline, the terrain's ID and another newline.
			Assert.StartsWith(square.X + ", " + square.Y + "\n" + SMap.Current.GetTerrain(square).ID + "\n", Inspector.Get<string>(pointer, "currentToolTipText"));
			var colors = new Color[MapPatch.patchesWide * MapPatch.patchesDeep];
			MapPatch.GetDebugColorArray(colors);
			Texture2D tex = Inspector.Get<Texture2D>(patches, "tex");
			// The patch grid is centred in a 64-pixel texture using integer division. For example,
			// a grid 16 patches wide starts at pixel 24.
			Assert.Equal(colors[0], tex.GetPixel((64 - MapPatch.patchesWide) / 2, (64 - MapPatch.patchesDeep) / 2));
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void TheFpsLabelShowsTheFrameRateEveryHalfSecondAndTheMonitorsRunTheirFrames() => game.Run(() =>
		{
			var fps = new GameObject("FPS");
			UILabel label = fps.AddComponent<UILabel>();
			fps.AddComponent<HUDFPSNGUI>();
			var monitors = new GameObject("Monitors");
			monitors.AddComponent<TerrainMonitor>();
			monitors.AddComponent<UnitMonitor>();
			// A capture rate of 40 makes each frame 1/40 s. Twenty-one frames pass half a second,
			// so the label has updated and shows 40.00 FPS.
			Time.captureFramerate = 40;

			Inspector.Frames(21);

			Assert.Equal("40.00 FPS", label.text);
			Assert.Equal(Color.green, label.color);
			var terrain = monitors.GetComponent<TerrainMonitor>();
			Assert.Equal(EnvironmentManager.numberPerItemClass[(int)EnvironmentItemType.ItemType.Tree], terrain.NumTrees);
			Assert.Equal(PatchBufferManager.numLargePatchBuffers - PatchBufferManager.largePatchBuffersAllocated, terrain.largePatchBuffersFree);
			// The fixture's rate of 30 is restored for the later tests.
			Time.captureFramerate = 30;
			Assert.Empty(StartedGame.Errors);
		});
	}

	/// <summary>A script that takes the FingerGestures toolbox messages, as a scene's script on the same object does.</summary>
	class ToolboxListener : MonoBehaviour
	{
		/// <summary>
		/// The toolbox components send these messages by method name. Each message is recorded with
		/// the finger position in Vector2's text form, for example "(800.0, 400.0)".
		/// </summary>
		public readonly List<string> Received = new List<string>();

		void OnTap(TBTap t) { Received.Add("Tap " + t.FingerPos); }
		void OnFingerDown(TBFingerDown t) { Received.Add("Down " + t.FingerPos); }
		void OnFingerUp(TBFingerUp t) { Received.Add("Up " + t.FingerPos); }
		void OnLongPress(TBLongPress t) { Received.Add("LongPress " + t.FingerPos); }
	}

	/// <summary>The scene's visual helper scripts, each on an object of the started game, running its frames.</summary>
	[Collection("Game")]
	public class SceneHelperJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public SceneHelperJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void TheCamerasBloomEffectHasItsShaderAndTheSeasonsColourRamp() => game.Run(() =>
		{
			var bloom = Camera.main.GetComponent<BloomAndColorCorrection>();

			// Support must find the effect's shader, and the ramp is the season's 256-wide Neutral
			// texture.
			Assert.True(bloom.Support());
			Assert.Equal("Neutral", bloom.textureRamp.name);
			Assert.Equal(256, bloom.textureRamp.width);
		});

		[Fact]
		public void ObjectRotationTurnsTheObjectAtItsSpeed() => game.Run(() =>
		{
			var rotation = new GameObject("Windmill").AddComponent<ObjectRotation>();
			// The speed is a private field, so it is set by name. At 90° a second, 30 frames at 30
			// a second turn the object 90°.
			Inspector.Set(rotation, "m_rotationSpeed", new Vector3(0f, 90f, 0f));

			Inspector.Frames(30);

			Assert.Equal(90f, rotation.transform.eulerAngles.y, 2);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void AnimateTextureStepsThroughTheFramesOfItsSheet() => game.Run(() =>
		{
			var go = new GameObject("Marker");
			// A 256×128 sheet of 64×64 frames has 4 columns and 2 rows, which gives a scale of
			// (0.25, 0.5).
			go.AddComponent<MeshRenderer>().material = new Material((Shader)null) { mainTexture = new Texture2D(256, 128) };
			var anim = go.AddComponent<AnimateTexture>();
			anim.fps = 10f;
			anim.frameSize = new Vector2(64f, 64f);
			anim.randomStartFrame = false;
			UnityHost.RunFrame();   // Start: not played on awake, so it waits for Animate
			anim.Animate();

			Inspector.Frames(30);

			Material m = go.renderer.material;
			Assert.Equal(new Vector2(0.25f, 0.5f), m.mainTextureScale);
			// At 10 frames a second over one second of game frames, the frame must be between 1
			// and 7. For example, frame 5 is column 1 and row 1, which gives an offset of (0.25,
			// 0.5).
			Assert.InRange(anim.frame, 1, 7);
			Assert.Equal(new Vector2(anim.frame % 4 * 0.25f, anim.frame / 4 * 0.5f), m.mainTextureOffset);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void DistanceFaderFadesOutNearTheCameraAndBackInFarFromIt() => game.Run(() =>
		{
			var go = new GameObject("Cloud");
			// Starting at the camera puts the object inside the fade-out distance of 50, so its
			// alpha reaches 0.
			go.transform.position = Camera.main.transform.position;
			go.AddComponent<MeshRenderer>().material = new Material((Shader)null) { color = Color.white };
			var fader = go.AddComponent<DistanceFader>();
			fader.fadeOutDistance = 50f;
			fader.fadeInDistance = 100f;
			fader.fadeRate = 0.5f;

			Inspector.Frames(20);
			Assert.Equal(0f, go.renderer.material.color.a);
			// Moving 500 units away passes the fade-in distance of 100, and the colour returns to
			// full white.
			go.transform.position += new Vector3(500f, 0f, 0f);
			Inspector.Frames(20);
			Assert.Equal(Color.white, go.renderer.material.color);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void BillboardLeavesGivesTheTreeABillboardMesh() => game.Run(() =>
		{
			// The quad's centre is (1,1,1). The billboard mesh is a new mesh that puts every
			// vertex at that centre, and its first uv2 holds the corner (-1,-1).
			var quad = new Mesh { vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(2f, 2f, 2f), new Vector3(0f, 2f, 2f) }, uv = new Vector2[4] };
			quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
			var tree = new GameObject("Tree");
			tree.AddComponent<MeshFilter>().sharedMesh = quad;
			tree.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material((Shader)null) };
			tree.AddComponent<BillboardLeaves>();

			UnityHost.RunFrame();

			Mesh billboard = tree.GetComponent<MeshFilter>().sharedMesh;
			Assert.NotSame(quad, billboard);
			Assert.All(billboard.vertices, v => Assert.Equal(new Vector3(1f, 1f, 1f), v));
			Assert.Equal(new Vector2(-1f, -1f), billboard.uv2[0]);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void MoveToFingerPutsTheObjectUnderTheFingerWhereItGoesDown() => game.Run(() =>
		{
			var go = new GameObject("Cursor");
			// The object is 100 units along world z from the camera. The expected point is at
			// screen depth 100 under the mouse.
			go.transform.position = Camera.main.transform.position + new Vector3(0f, 0f, 100f);
			go.AddComponent<MoveToFinger>();
			Input.mousePosition = new Vector3(800f, 400f, 0f);

			Input.SetMouseButton(0, true);
			UnityHost.RunFrame();
			Input.SetMouseButton(0, false);
			UnityHost.RunFrame();

			Assert.Equal(Camera.main.ScreenToWorldPoint(new Vector3(800f, 400f, 100f)), go.transform.position);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void ToolboxGesturesOnTheObjectUnderTheFingerSendTheirMessagesToItsScripts() => game.Run(() =>
		{
			var screenPos = new Vector3(800f, 400f, 0f);
			Ray ray = Camera.main.ScreenPointToRay(screenPos);
			var go = new GameObject("Button3D");
			go.transform.position = ray.origin + ray.direction * 10f;
			go.AddComponent<BoxCollider>();
			var listener = go.AddComponent<ToolboxListener>();
			go.AddComponent<TBFingerDown>();
			go.AddComponent<TBFingerUp>();
			go.AddComponent<TBTap>();
			go.AddComponent<TBLongPress>();

			// The first tap gives Down, Up and Tap. Then the button is held across 1.1 s of real
			// time, since Thread.Sleep passes clock time, and this gives Down, LongPress and Up.
			Dev.Tap(screenPos);
			Input.SetMouseButton(0, true);
			UnityHost.RunFrame();
			Thread.Sleep(1100);
			UnityHost.RunFrame();
			Input.SetMouseButton(0, false);
			UnityHost.RunFrame();

			Assert.Equal(new[] { "Down (800.0, 400.0)", "Up (800.0, 400.0)", "Tap (800.0, 400.0)",
				"Down (800.0, 400.0)", "LongPress (800.0, 400.0)", "Up (800.0, 400.0)" }, listener.Received);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void TheTerrainCameraRendersTheMainCameraToItsTextureWhileEnabled() => game.Run(() =>
		{
			var go = new GameObject("Terrain Camera");
			go.AddComponent<Camera>();
			var terrainCamera = go.AddComponent<TerrainCamera>();
			go.AddComponent<TerrainUnexploredManager>();

			Inspector.Frames(200);   // the unexplored overlay's texture moves once in five seconds

			// While the terrain camera is enabled, the main camera renders into a texture of the
			// size set in the settings. Disabling it clears the target texture.
			RenderTexture target = Camera.main.targetTexture;
			Assert.Equal(TerrainGlobalSettings.Instance.RenderTextureWidth, target.width);
			Assert.Equal(TerrainGlobalSettings.Instance.RenderTextureHeight, target.height);
			Assert.True(go.camera.enabled);
			terrainCamera.enabled = false;
			Assert.Null(Camera.main.targetTexture);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void TheParticleMonitorTellsWhenTheEffectHasPlayedOut() => game.Run(() =>
		{
			var effect = new GameObject("Dust");
			var sparks = new GameObject("Sparks");
			sparks.transform.parent = effect.transform;
			ParticleSystem system = sparks.AddComponent<ParticleSystem>();
			sparks.AddComponent<MeshRenderer>();   // the renderer it draws its particles with
			var monitor = effect.AddComponent<ParticleEffectMonitor>();

			Inspector.Frames(3);
			Assert.False(monitor.done);
			Assert.False(system.loop);
			system.Stop();   // its particles are spent
			UnityHost.RunFrame();

			Assert.True(monitor.done);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void TheSettingsManagerReadsItsProfileThatUpdatesTheSettingsScripts() => game.Run(() =>
		{
			// Zero makes the profile's 0.8 show that the profile was read.
			TerrainGlobalSettings.Instance._distanceFadeMax = 0f;

			new GameObject("Settings Manager").AddComponent<SettingsManager>();
			// The editor updates the scripts from the profile: nothing at run time does.
			SettingsManager.UpdateValues();

			Assert.Equal(0.8f, TerrainGlobalSettings.Instance._distanceFadeMax);
			Assert.Empty(StartedGame.Errors);
		});
	}
}
