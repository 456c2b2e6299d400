// Stands in for Unity's UnityEngine.PlayerPrefs: a dictionary read lazily from, and saved to,
// PlayerPrefs.json under Application.persistentDataPath. A key read as another type than it was set
// as gives the default, as in Unity.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public partial class PlayerPrefs
	{
		static Dictionary<string, string> s_prefs;

		static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }
		/// <summary>Each value is stored with its type in front: "i:3", "f:0.5", "s:text".</summary>
		static Dictionary<string, string> Prefs
		{
			get
			{
				if (s_prefs == null)
					s_prefs = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
				return s_prefs;
			}
		}

		static string Get(string k, char type)
		{
			string v;
			return Prefs.TryGetValue(k, out v) && v[0] == type ? v.Substring(2) : null;
		}

		public static int GetInt(string k) { string v = Get(k, 'i'); return v == null ? 0 : int.Parse(v, CultureInfo.InvariantCulture); }
		public static float GetFloat(string k) { string v = Get(k, 'f'); return v == null ? 0f : float.Parse(v, CultureInfo.InvariantCulture); }
		public static string GetString(string k) { return Get(k, 's') ?? ""; }
		public static void SetInt(string k, int v) { Prefs[k] = "i:" + v.ToString(CultureInfo.InvariantCulture); }
		public static void SetFloat(string k, float v) { Prefs[k] = "f:" + v.ToString("R", CultureInfo.InvariantCulture); }
		public static void SetString(string k, string v) { Prefs[k] = "s:" + v; }
		public static bool HasKey(string k) { return Prefs.ContainsKey(k); }
		public static void DeleteAll() { Prefs.Clear(); }
		public static void Save() { File.WriteAllText(FilePath, JsonSerializer.Serialize(Prefs)); }

		/// <summary>Forgets what is in memory; the file is read again on next use.</summary>
		internal static void Reset() { s_prefs = null; }
	}
}
