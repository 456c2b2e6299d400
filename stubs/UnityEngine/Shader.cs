// Stands in for Unity's UnityEngine.Shader: Find gives one shader per name (every name is found, since
// the game needs the shaders it asks for), property ids are stable, and global values are held.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Shader : Object
	{
		static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

		Shader() { }

		public static UnityEngine.Shader Find(string name)
		{
			if (!shaders.TryGetValue(name, out Shader s)) shaders[name] = s = new Shader { name = name };
			return s;
		}
		public static int PropertyToID(string name)
		{
			if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
			return id;
		}
		public static void SetGlobalColor(string n, UnityEngine.Color c) { globals[n] = c; }
		public static void SetGlobalFloat(string n, float f) { globals[n] = f; }
		public static void SetGlobalMatrix(string n, UnityEngine.Matrix4x4 m) { globals[n] = m; }
		public static void SetGlobalVector(string n, UnityEngine.Vector4 v) { globals[n] = v; }
	}
}
