// Stands in for Unity's UnityEngine.Material: a shader and the property values set on it, held by name.
// A property the material was never given reads as zero, and HasProperty tells whether it was given.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Material : Object
	{
		Dictionary<string, object> properties = new Dictionary<string, object>();

		public Material(UnityEngine.Shader shader) { this.shader = shader; }
		public Material(UnityEngine.Material source)
		{
			shader = source.shader;
			name = source.name;
			renderQueue = source.renderQueue;
			CopyPropertiesFromMaterial(source);
		}

		public UnityEngine.Shader shader { get; set; }
		/// <summary>The Geometry queue unless set.</summary>
		public int renderQueue { get; set; } = 2000;

		public UnityEngine.Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		public UnityEngine.Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
		public UnityEngine.Vector2 mainTextureOffset { get => Get("_MainTex_Offset", Vector2.zero); set => properties["_MainTex_Offset"] = value; }
		public UnityEngine.Vector2 mainTextureScale { get => Get("_MainTex_Scale", new Vector2(1f, 1f)); set => properties["_MainTex_Scale"] = value; }

		T Get<T>(string n, T otherwise) => properties.TryGetValue(n, out object v) && v is T t ? t : otherwise;

		/// <summary>
		/// True only for a property set on this material. Unity's HasProperty asks whether the
		/// shader declares the property, so a shader property that was never set gives false here.
		/// </summary>
		public bool HasProperty(string n) { return properties.ContainsKey(n); }
		public void CopyPropertiesFromMaterial(UnityEngine.Material m) { properties = new Dictionary<string, object>(m.properties); }
		public UnityEngine.Color GetColor(string n) { return Get(n, default(Color)); }
		public float GetFloat(string n) { return Get(n, 0f); }
		public UnityEngine.Texture GetTexture(string n) { return Get<Texture>(n, null); }
		public void SetColor(string n, UnityEngine.Color c) { properties[n] = c; }
		public void SetFloat(string n, float v) { properties[n] = v; }
		public void SetMatrix(string n, UnityEngine.Matrix4x4 m) { properties[n] = m; }
		public void SetTexture(string n, UnityEngine.Texture t) { properties[n] = t; }
		public void SetVector(string n, UnityEngine.Vector4 v) { properties[n] = v; }
	}
}
