// Stands in for Unity's UnityEngine.Resources: assets are files under the Resources folder in
// Application.dataPath, named by their path there without extension (any case). .xml/.txt/.bytes...
// give a TextAsset, .png a Texture2D (Texture2D.LoadPngFile), .prefab a GameObject template built from
// the plain XML form (see LoadPrefab), .mesh a Mesh (see LoadMesh). For Material, Shader, AudioClip, Mesh and other types, a file of
// the name with any extension gives a blank object of the asked type (an AudioClip of the file's length,
// see AudioClip.Read); a .mat file's first line, if it
// has one, is the name of its material's shader, and each further line a texture property and the
// Resources path of its texture ("_MainTex UI/Atlases/Icons": an atlas's size is read back). No
// file gives null. An asset is loaded once and the same object is returned after.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Xml.Linq;

namespace UnityEngine
{
	public partial class Resources
	{
		static readonly Dictionary<string, Type> s_kinds = new Dictionary<string, Type>
		{
			{ ".prefab", typeof(GameObject) },
			{ ".xml", typeof(TextAsset) }, { ".txt", typeof(TextAsset) }, { ".bytes", typeof(TextAsset) },
			{ ".json", typeof(TextAsset) }, { ".csv", typeof(TextAsset) }, { ".htm", typeof(TextAsset) }, { ".html", typeof(TextAsset) },
			{ ".png", typeof(Texture2D) }, { ".jpg", typeof(Texture2D) }, { ".jpeg", typeof(Texture2D) }, { ".tga", typeof(Texture2D) },
			{ ".psd", typeof(Texture2D) }, { ".bmp", typeof(Texture2D) }, { ".tif", typeof(Texture2D) }, { ".exr", typeof(Texture2D) },
			{ ".mat", typeof(Material) }, { ".shader", typeof(Shader) }, { ".guiskin", typeof(GUISkin) },
			{ ".mesh", typeof(Mesh) },
			{ ".ogg", typeof(AudioClip) }, { ".wav", typeof(AudioClip) }, { ".mp3", typeof(AudioClip) },
		};
		static Dictionary<string, List<string>> s_files;
		static readonly Dictionary<(string, Type), Object> s_loaded = new Dictionary<(string, Type), Object>();
		static Dictionary<string, Type> s_componentTypes;

		public static UnityEngine.Object Load(string path) { return Load(path, typeof(Object)); }

		public static UnityEngine.Object Load(string path, System.Type systemTypeInstance)
		{
			List<string> files;
			if (!Files().TryGetValue(path.Replace('\\', '/'), out files)) return null;
			bool blank = systemTypeInstance != typeof(Object) && systemTypeInstance != typeof(TextAsset) && systemTypeInstance != typeof(GameObject);
			foreach (string file in files)
			{
				Type kind;
				s_kinds.TryGetValue(Path.GetExtension(file).ToLowerInvariant(), out kind);
				Type make = kind != null && systemTypeInstance.IsAssignableFrom(kind) ? kind : blank ? systemTypeInstance : null;
				if (make == null) continue;
				Object asset;
				if (!s_loaded.TryGetValue((file, make), out asset))
				{
					asset = Create(file, make);
					asset.name = Path.GetFileNameWithoutExtension(file);
					s_loaded[(file, make)] = asset;
				}
				return asset;
			}
			return null;
		}

		public static void UnloadAsset(UnityEngine.Object a)
		{
			foreach (var pair in s_loaded.Where(p => ReferenceEquals(p.Value, a)).ToList()) s_loaded.Remove(pair.Key);
		}
		/// <summary>Nothing is held that the garbage collector would not free.</summary>
		public static UnityEngine.AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }

		internal static void Reset()
		{
			s_files = null;
			s_loaded.Clear();
		}

		/// <summary>Every file under Resources, by its path without extension.</summary>
		static Dictionary<string, List<string>> Files()
		{
			if (s_files == null)
			{
				s_files = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
				string root = Path.Combine(Application.dataPath, "Resources");
				if (Directory.Exists(root))
					foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
					{
						string key = Path.ChangeExtension(Path.GetRelativePath(root, file), null).Replace('\\', '/');
						List<string> list;
						if (!s_files.TryGetValue(key, out list)) s_files[key] = list = new List<string>();
						list.Add(file);
					}
			}
			return s_files;
		}

		static Object Create(string file, Type type)
		{
			if (type == typeof(GameObject)) return LoadPrefab(file);
			if (type == typeof(Mesh) && Path.GetExtension(file).ToLowerInvariant() == ".mesh") return LoadMesh(file);
			if (type == typeof(TextAsset)) return new TextAsset { bytes = File.ReadAllBytes(file) };
			if (type == typeof(Texture2D) || type == typeof(Texture))
				return Path.GetExtension(file).ToLowerInvariant() == ".png" ? Texture2D.LoadPngFile(file) : new Texture2D(1, 1);
			if (type == typeof(Material))
			{
				string[] lines = (Path.GetExtension(file).ToLowerInvariant() == ".mat" ? File.ReadAllText(file) : "").Trim().Split('\n');
				Material m = new Material(lines[0].Trim().Length > 0 ? Shader.Find(lines[0].Trim()) : null);
				foreach (string line in lines.Skip(1).Select(l => l.Trim()))
				{
					int space = line.IndexOf(' ');
					m.SetTexture(line.Substring(0, space), (Texture)Load(line.Substring(space + 1), typeof(Texture2D)));
				}
				return m;
			}
			if (type == typeof(AudioClip)) return AudioClip.Read(file);
			return (Object)Activator.CreateInstance(type, true);
		}

		/// <summary>
		/// The plain XML prefab form: a &lt;GameObject name="..." [active="false"] [layer="5"] [tag="..."]&gt;
		/// element is an object, GameObject elements inside it its children, and any other element a
		/// component, found by type name (short or full) in this load context's assemblies; an element for a
		/// component the object already has (its Transform, one added by [RequireComponent]) sets that
		/// one. A component's attributes set its public fields or properties, or its [SerializeField] fields: string, bool, int, float,
		/// enum, Vector2/Vector3 "x,y[,z]", Vector4 "x,y,z,w", Color "r,g,b[,a]", an asset (Material, Mesh, Texture...) by
		/// its Resources path, a component by the Resources path of the prefab that holds it, an array
		/// of assets (or of "#Object" components, a skinned mesh's bones) by paths separated by ','. An element inside a component's element, named as a
		/// list member of it, adds one item to that list, its attributes setting the item's fields (an
		/// atlas's sprites). A value "#Object[:Type]" is a component of the object so named in the same
		/// prefab, of the member's type or of the type named (an inspector's event target). The result
		/// is a template: its scripts run only in the copies that Instantiate makes.
		/// </summary>
		static GameObject LoadPrefab(string file)
		{
			var (outerRoot, outerRefs) = (s_root, s_inPrefab);
			var refs = s_inPrefab = new List<(object, string, string)>();
			GameObject root = Build(XDocument.Load(file).Root, null);
			s_root = root;
			foreach (var (o, name, value) in refs)
				SetMember(o, name, value);
			(s_root, s_inPrefab) = (outerRoot, outerRefs);
			return root;
		}

		/// <summary>The prefab being built, and its members that name an object of it, set once it is whole.</summary>
		static GameObject s_root;
		static List<(object, string, string)> s_inPrefab;

		static void Set(object c, string name, string value)
		{
			if (value.StartsWith("#")) s_inPrefab.Add((c, name, value));
			else SetMember(c, name, value);
		}

		static GameObject Build(XElement e, Transform parent)
		{
			GameObject go = new GameObject((string)e.Attribute("name") ?? "GameObject") { m_asset = parent == null };
			if (parent != null) go.transform.SetParent(parent, false);
			go.m_activeSelf = (string)e.Attribute("active") != "false";
			go.layer = (int?)e.Attribute("layer") ?? 0;
			go.m_tag = (string)e.Attribute("tag") ?? go.m_tag;
			HashSet<Component> claimed = new HashSet<Component>();
			foreach (XElement child in e.Elements())
			{
				if (child.Name.LocalName == "GameObject")
				{
					Build(child, go.transform);
					continue;
				}
				Type type = ComponentType(child.Name.LocalName);
				if (type == null)
				{
					Debug.LogError("Prefab object " + go.name + ": no component type " + child.Name.LocalName);
					continue;
				}
				Component c = go.m_components.FirstOrDefault(x => x.GetType() == type && !claimed.Contains(x)) ?? go.AddComponent(type);
				claimed.Add(c);
				foreach (XAttribute a in child.Attributes())
					Set(c, a.Name.LocalName, a.Value);
				foreach (XElement item in child.Elements())
				{
					System.Collections.IList list = (System.Collections.IList)c.GetType().GetField(item.Name.LocalName).GetValue(c);
					object o = Activator.CreateInstance(list.GetType().GetGenericArguments()[0]);
					foreach (XAttribute a in item.Attributes())
						Set(o, a.Name.LocalName, a.Value);
					list.Add(o);
				}
			}
			return go;
		}

		static Type ComponentType(string name)
		{
			Type type;
			if (s_componentTypes == null || !s_componentTypes.TryGetValue(name, out type))
			{
				s_componentTypes = new Dictionary<string, Type>();
				// The scripts beside this engine: a host may load second copies of both in a context of its own.
				foreach (Assembly asm in AssemblyLoadContext.GetLoadContext(typeof(Component).Assembly).Assemblies)
					if (asm == typeof(Component).Assembly || !asm.IsDynamic && asm.GetReferencedAssemblies().Any(n => n.Name == typeof(Component).Assembly.GetName().Name))
						foreach (Type t in asm.GetTypes())
							if (typeof(Component).IsAssignableFrom(t))
							{
								s_componentTypes[t.Name] = t;
								s_componentTypes[t.FullName] = t;
							}
				s_componentTypes.TryGetValue(name, out type);
			}
			return type;
		}

		static void SetMember(object c, string name, string value)
		{
			FieldInfo field = c.GetType().GetField(name);
			for (Type t = c.GetType(); field == null && t != null; t = t.BaseType)
				field = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
			if (field != null && !field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) field = null;
			PropertyInfo property = field == null ? c.GetType().GetProperty(name) : null;
			if (field == null && property == null)
			{
				Debug.LogError("Prefab: " + c.GetType().Name + " has no public field or property " + name);
				return;
			}
			object v = Parse(field != null ? field.FieldType : property.PropertyType, value);
			if (field != null) field.SetValue(c, v);
			else property.SetValue(c, v);
		}

		static object Parse(Type type, string s)
		{
			if (type == typeof(string)) return s;
			if (s.StartsWith("#") && !type.IsArray)
			{
				string[] part = s.Substring(1).Split(':');
				GameObject go = s_root.GetComponentsInChildren<Transform>(true).First(t => t.name == part[0]).gameObject;
				return go.GetComponent(part.Length > 1 ? ComponentType(part[1]) : type);
			}
			if (typeof(Component).IsAssignableFrom(type)) return (Load(s, typeof(GameObject)) as GameObject)?.GetComponent(type);
			if (typeof(Object).IsAssignableFrom(type)) return Load(s, type);
			if (type.IsArray && typeof(Object).IsAssignableFrom(type.GetElementType()))
			{
				string[] paths = s.Split(',');
				Array assets = Array.CreateInstance(type.GetElementType(), paths.Length);
				for (int i = 0; i < paths.Length; i++) assets.SetValue(paths[i].StartsWith("#") ? Parse(type.GetElementType(), paths[i]) : Load(paths[i], type.GetElementType()), i);
				return assets;
			}
			if (type.IsEnum) return Enum.Parse(type, s, true);
			if (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4) || type == typeof(Color))
			{
				float[] f = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
				if (type == typeof(Vector2)) return new Vector2(f[0], f[1]);
				if (type == typeof(Vector3)) return new Vector3(f[0], f[1], f.Length > 2 ? f[2] : 0f);
				if (type == typeof(Vector4)) return new Vector4(f[0], f[1], f[2], f[3]);
				return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
			}
			return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
		}
	}
}
