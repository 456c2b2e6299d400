using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Example
{
	/// <summary>
	/// The scene's part, as a Unity scene would host it: creates the objects that the game's code finds
	/// by name or type, with their components, then the TerrainTest component that starts AppController.
	/// Components are named as a scene names its scripts; public fields of TerrainTest and ScenarioTest
	/// take <c>Name=value</c> settings, as a scene's inspector would.
	/// </summary>
	public static class Scene
	{
		/// <summary>The scene's objects and the scripts on each, in the order a scene loads them.</summary>
		static readonly (string name, string[] components)[] Objects =
		{
			("Main Camera", new[] { "UnityEngine.Camera", "UnityEngine.AudioListener", "CameraController", "BloomAndColorCorrection", "CameraBookmarks", "Irrelevant.Assets.Scripts.ArtTest.FrameCapture" }),
			("Directional light", new[] { "UnityEngine.Light" }),
			("UI Root (2D)", new string[0]),
			("Camera", new[] { "UnityEngine.Camera", "UICamera" }),
			("UIObjects", new[] { "FileBrowser" }),
			("Settings", new[] { "PlayerSettings", "TerrainGlobalSettings", "SoldierGlobalSettings", "UISettings" }),
			("GUIManager", new[] { "GUIManager", "DevMenu" }),
			("MoveTest", new[] { "MoveTest" }),
			("ScenarioTest", new[] { "ScenarioTest" }),
			("TerrainTest", new[] { "TerrainTest" }),
		};

		/// <summary>Inspector values that the scene gives its scripts: the map markers' prefabs, the camera effect's shader.</summary>
		static readonly Dictionary<string, Dictionary<string, string>> Inspector = new Dictionary<string, Dictionary<string, string>>
		{
			{ "UISettings", new Dictionary<string, string> {
				{ "pathMarkerPrefab", "UI/Prefabs/Misc/PathArrow" },
				{ "successMarkerPrefab", "UI/Prefabs/Misc/MoveSuccess" },
				{ "failedMarkerPrefab", "UI/Prefabs/Misc/MoveFailed" } } },
			{ "BloomAndColorCorrection", new Dictionary<string, string> {
				{ "shader", "Hidden/Combined Bloom And Color Correction (Ramp)" } } },
		};

		/// <summary>Creates the scene's objects. Settings are Name=value pairs for TerrainTest and ScenarioTest fields.</summary>
		public static void Load(IDictionary<string, string> settings)
		{
			Assembly game = Assembly.Load("Game");
			Assembly engine = typeof(GameObject).Assembly;
			GameObject uiRoot = null;
			foreach (var (name, components) in Objects)
			{
				GameObject go = new GameObject(name);
				if (name == "UI Root (2D)") uiRoot = go;
				if (name == "Camera") go.transform.parent = uiRoot.transform;
				foreach (string typeName in components)
				{
					Type type = game.GetType(typeName) ?? engine.GetType(typeName);
					if (type == null)
						throw new InvalidOperationException("The scene's script " + typeName + " is not in the build.");
					if (typeName == "TerrainTest" || typeName == "ScenarioTest" || Inspector.ContainsKey(typeName))
					{
						// A scene sets the inspector values before the script wakes up.
						go.SetActive(false);
						Component c = go.AddComponent(type);
						Configure(c, Inspector.ContainsKey(typeName) ? Inspector[typeName] : settings);
						go.SetActive(true);
					}
					else
						go.AddComponent(type);
				}
				// The inspector's asset reference: the file dialog's skin, whose popup styles the debug console takes.
				if (name == "UIObjects") go.GetComponent<FileBrowser>().guiSkin = (GUISkin)Resources.Load("UI/GUIDebug/Amiga500GUISkin");
				// The capture script is unticked in the scene: the console's EnableVideoCapture ticks it.
				if (name == "Main Camera") go.GetComponent<Irrelevant.Assets.Scripts.ArtTest.FrameCapture>().enabled = false;
			}
			// The scene's misc objects, tagged "ObjectEditor", that the object editor lists and copies onto the map.
			UnityEngine.Object.Instantiate(Resources.Load("Misc/Editor Objects"));
		}

		static void Configure(Component c, IDictionary<string, string> settings)
		{
			foreach (KeyValuePair<string, string> s in settings)
			{
				FieldInfo f = c.GetType().GetField(s.Key, BindingFlags.Public | BindingFlags.Instance);
				if (f == null) continue;
				object v = f.FieldType.IsEnum ? Enum.Parse(f.FieldType, s.Value, true)
					: f.FieldType == typeof(Shader) ? Shader.Find(s.Value)
					: Convert.ChangeType(s.Value, f.FieldType, CultureInfo.InvariantCulture);
				f.SetValue(c, v);
			}
		}

		/// <summary>Parses Name=value arguments.</summary>
		public static Dictionary<string, string> ParseArgs(string[] args)
		{
			var settings = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (string a in args)
			{
				int eq = a.IndexOf('=');
				if (eq > 0) settings[a.Substring(0, eq)] = a.Substring(eq + 1);
			}
			return settings;
		}
	}
}
