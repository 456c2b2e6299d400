// Stands in for Unity's UnityEngine.Object: name, instance id, and the engine's null rule (a destroyed
// object compares equal to null and converts to false). Instantiate deep-copies a GameObject hierarchy
// (or the object of a component) with the components' serialized fields; Destroy takes effect at the
// end of the frame (see UnityHost.RunFrame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public partial class Object
	{
		static int s_nextId;
		int m_id = ++s_nextId;
		string m_name;
		internal bool m_destroyed;

		public string name
		{
			get { Component c = this as Component; return c != null ? c.gameObject.name : m_name; }
			set { Component c = this as Component; if (c != null) c.gameObject.name = value; else m_name = value; }
		}
		public UnityEngine.HideFlags hideFlags { get; set; }
		public int GetInstanceID() { return m_id; }

		public static bool operator ==(UnityEngine.Object x, UnityEngine.Object y)
		{
			bool xNull = (object)x == null || x.m_destroyed, yNull = (object)y == null || y.m_destroyed;
			return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
		}
		public static bool operator !=(UnityEngine.Object x, UnityEngine.Object y) { return !(x == y); }
		public static implicit operator bool(UnityEngine.Object exists) { return exists != null; }

		public static void Destroy(UnityEngine.Object obj) { if (obj != null) UnityHost.PendingDestroy.Add(obj); }
		/// <summary>
		/// allowDestroyingAssets is ignored here, so any object is destroyed at once. Unity
		/// refuses, with an error, to destroy an asset unless this argument is true.
		/// </summary>
		public static void DestroyImmediate(UnityEngine.Object obj, bool allowDestroyingAssets) { DestroyNow(obj); }
		public static void DestroyImmediate(UnityEngine.Object obj) { DestroyNow(obj); }
		/// <summary>There are no scene loads here, so every object already lives on.</summary>
		public static void DontDestroyOnLoad(UnityEngine.Object target) { }

		public static T FindObjectOfType<T>() { return (T)(object)FindObjectOfType(typeof(T)); }
		public static UnityEngine.Object FindObjectOfType(System.Type type)
		{
			UnityEngine.Object[] all = FindObjectsOfType(type);
			return all.Length > 0 ? all[0] : null;
		}
		/// <summary>Objects of active GameObjects only; the array is of the asked type, as in Unity.</summary>
		public static UnityEngine.Object[] FindObjectsOfType(System.Type type)
		{
			List<UnityEngine.Object> found = new List<UnityEngine.Object>();
			foreach (GameObject go in UnityHost.Objects)
			{
				if (go.m_destroyed || !go.Live) continue;
				if (type.IsInstanceOfType(go)) found.Add(go);
				foreach (Component c in go.m_components)
					if (type.IsInstanceOfType(c)) found.Add(c);
			}
			Array result = Array.CreateInstance(type, found.Count);
			((ICollection)found).CopyTo(result, 0);
			return (UnityEngine.Object[])result;
		}

		public static UnityEngine.Object Instantiate(UnityEngine.Object original, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
		{
			UnityEngine.Object copy = Instantiate(original);
			Component c = copy as Component;
			Transform t = c != null ? c.transform : ((GameObject)copy).transform;
			t.localPosition = position;
			t.localRotation = rotation;
			return copy;
		}

		public static UnityEngine.Object Instantiate(UnityEngine.Object original)
		{
			Component comp = original as Component;
			GameObject go = comp != null ? comp.gameObject : original as GameObject;
			// A null original reaches MemberwiseClone and throws NullReferenceException here, and
			// a destroyed GameObject, which compares equal to null, is cloned shallowly. Unity
			// throws an ArgumentException for both, saying the object to instantiate is null.
			if (go == null)
			{
				UnityEngine.Object clone = (UnityEngine.Object)original.MemberwiseClone();
				clone.m_id = ++s_nextId;
				clone.name = original.name + "(Clone)";
				return clone;
			}
			Dictionary<UnityEngine.Object, UnityEngine.Object> map = new Dictionary<UnityEngine.Object, UnityEngine.Object>();
			GameObject copy = CopyTree(go, null, map);
			copy.name = go.name + "(Clone)";
			copy.transform.localPosition = go.transform.position;
			copy.transform.localRotation = go.transform.rotation;
			foreach (KeyValuePair<UnityEngine.Object, UnityEngine.Object> pair in map)
				if (pair.Key is Component && !(pair.Key is Transform))
					CopyFields(pair.Key, pair.Value, map, 0);
			copy.m_asset = false;
			if (copy.Live) UnityHost.Propagate(copy, true);
			return comp != null ? map[comp] : copy;
		}

		/// <summary>The copy's root is held as an asset while it is built, so nothing in it wakes early.</summary>
		static GameObject CopyTree(GameObject src, Transform parent, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
		{
			GameObject dst = new GameObject(src.name) { m_asset = parent == null, m_activeSelf = src.m_activeSelf, layer = src.layer, m_tag = src.m_tag };
			map[src] = dst;
			map[src.transform] = dst.transform;
			if (parent != null) dst.transform.SetParent(parent, false);
			dst.transform.localPosition = src.transform.localPosition;
			dst.transform.localRotation = src.transform.localRotation;
			dst.transform.localScale = src.transform.localScale;
			foreach (Component c in src.m_components)
			{
				if (c is Transform) continue;
				Component n = (Component)Activator.CreateInstance(c.GetType(), true);
				dst.Attach(n);
				map[c] = n;
			}
			foreach (Transform child in src.transform.m_children)
				CopyTree(child.gameObject, dst.transform, map);
			return dst;
		}

		/// <summary>
		/// Unity's serialization rule: public or [SerializeField] fields of serializable types, not
		/// readonly or [NonSerialized]. The engine's own components (namespace UnityEngine) keep all
		/// their state. References into the copied hierarchy are pointed at the copies.
		/// </summary>
		static void CopyFields(object src, object dst, Dictionary<UnityEngine.Object, UnityEngine.Object> map, int depth)
		{
			for (Type t = src.GetType(); t != typeof(Component) && t != typeof(object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.IsDefined(typeof(NonSerializedAttribute), false) && (t.Namespace == "UnityEngine" || (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && Serializable(f.FieldType)))
						f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
		}

		static object CopyValue(object v, Dictionary<UnityEngine.Object, UnityEngine.Object> map, int depth)
		{
			UnityEngine.Object o = v as UnityEngine.Object;
			if (o is not null) return map.TryGetValue(o, out UnityEngine.Object m) ? m : o;
			if (v == null || v is string || v.GetType().IsValueType) return v;
			Type t = v.GetType();
			if (v is Array a && a.Rank == 1)
			{
				Array r = Array.CreateInstance(t.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, depth), i);
				return r;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList r = (IList)Activator.CreateInstance(t);
				foreach (object e in (IList)v) r.Add(CopyValue(e, map, depth));
				return r;
			}
			if (depth >= 7 || !Serializable(t) || t.Namespace == "UnityEngine") return v;
			object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
				? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
			CopyFields(v, copy, map, depth + 1);
			return copy;
		}

		static bool Serializable(Type t)
		{
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || t.Namespace == "UnityEngine" || typeof(UnityEngine.Object).IsAssignableFrom(t)
				|| t.IsArray && t.GetArrayRank() == 1 && Serializable(t.GetElementType())
				|| t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])
				|| t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType && !t.IsAbstract && t.Assembly != typeof(object).Assembly;
		}

		/// <summary>OnDisable and OnDestroy as in Unity, then the object and its parts read as null.</summary>
		internal static void DestroyNow(UnityEngine.Object obj)
		{
			// A Transform is skipped here without a word. Unity logs an error saying a Transform
			// can't be destroyed and that the GameObject should be destroyed instead.
			if (obj == null || obj is Transform) return;
			GameObject go = obj as GameObject;
			Component comp = obj as Component;
			if (go != null)
			{
				if (go.Live) UnityHost.Propagate(go, false);
				go.transform.m_parent?.m_children.Remove(go.transform);
				Transform[] all = go.GetComponentsInChildren<Transform>(true);
				foreach (Transform t in all)
					foreach (Component c in t.gameObject.m_components.ToArray())
						if (c is MonoBehaviour mb && mb.m_awoken) UnityHost.Send(mb, "OnDestroy");
				foreach (Transform t in all)
				{
					t.gameObject.m_destroyed = true;
					foreach (Component c in t.gameObject.m_components) c.m_destroyed = true;
				}
			}
			else if (comp != null)
			{
				MonoBehaviour mb = comp as MonoBehaviour;
				if (mb != null && mb.m_awoken)
				{
					if (mb.enabled && mb.gameObject.Live) UnityHost.Send(mb, "OnDisable");
					mb.StopCoroutines();
					UnityHost.Send(mb, "OnDestroy");
				}
				comp.gameObject.m_components.Remove(comp);
			}
			obj.m_destroyed = true;
		}
	}
}
