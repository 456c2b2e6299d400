// Stands in for Unity's UnityEngine.GUISkin: a style per name, made when first asked for.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class GUISkin : ScriptableObject
	{
		readonly Dictionary<string, GUIStyle> styles = new Dictionary<string, GUIStyle>();

		public UnityEngine.GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
		public UnityEngine.GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
		public UnityEngine.GUIStyle FindStyle(string n) { return GetStyle(n); }
		public UnityEngine.GUIStyle GetStyle(string n)
		{
			if (!styles.TryGetValue(n, out GUIStyle s)) styles[n] = s = new GUIStyle();
			return s;
		}
	}
}
